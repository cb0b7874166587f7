#!/usr/bin/env bash
# Installs packages one at a time, so that one failure does not stop the others. The executor
# writes the package lines (packages[i:0]=id, packages[i:1]="install command") and their count.
# Each success prints "Successfully installed <id>"; each failure writes its id to stderr, and the
# script exits non-zero if any install failed.
declare -A packages
{packages}
failed=0
for ((i = 0; i < {packagesCount}; i++)); do
  if eval "${packages[$i:1]}" 2>&1; then
    echo "Successfully installed ${packages[$i:0]}"
  else
    echo "${packages[$i:0]}" >&2
    failed=1
  fi
done
exit $failed
