#!/usr/bin/env python3
"""Writes the wheel folder that pip and the uv stand-in install from (no package index is reachable
here): tiny wheels for the made-up packages that the test and example manifests name, and the real
code of Debian's python3-* packages for the tools the resolvers install, repacked as wheels, with
the setuptools wheel that Python bundles for building local projects. Usage: make_wheels.py FOLDER"""
import ensurepip
import glob
import os
import shutil
import subprocess
import sys
import tempfile
import zipfile

# name, version, Requires-Dist lines
MADE_UP = [
    ("alpha", "1.0", ["beta>=1.0"]),
    ("beta", "2.0", []),
    ("gamma", "1.5", ["delta<2"]),
    ("delta", "1.2", []),
    ("epsilon", "0.3", []),
    ("zeta", "3.0", ["delta"]),
    ("eta", "1.0", []),
]
DEBIAN = ["python3-pipdeptree", "python3-graphviz", "python3-importlib-metadata", "python3-zipp", "python3-wheel"]
# Debian's zipp 1.0.0 needs more_itertools, which today's zipp does not: it is packed into zipp's
# wheel, so uninstalling zipp (as the uv flow does) leaves nothing behind, as with today's zipp.
BUNDLED = {"python3-zipp": ("python3-more-itertools", "more-itertools")}
# Debian's pipdeptree 2.2.0 reads graphviz.backend.FORMATS, which its graphviz 0.20 moved to
# graphviz.FORMATS, so the pair does not run together as shipped: pipdeptree reads the new place.
PATCHES = {"pipdeptree.py": [("from graphviz import backend, Digraph", "from graphviz import FORMATS, Digraph"),
                             ("backend.FORMATS", "FORMATS")]}


def write_wheel(folder, name, version, metadata, files, entry_points=None):
    """files: (path inside the wheel, path on disk or bytes)."""
    info = f"{name.replace('-', '_')}-{version}.dist-info"
    path = os.path.join(folder, f"{name.replace('-', '_')}-{version}-py3-none-any.whl")
    extra = [(f"{info}/METADATA", metadata.encode()),
             (f"{info}/WHEEL", b"Wheel-Version: 1.0\nGenerator: make_wheels\nRoot-Is-Purelib: true\nTag: py3-none-any\n")]
    if entry_points:
        extra.append((f"{info}/entry_points.txt", entry_points.encode()))
    with zipfile.ZipFile(path, "w") as wheel:
        names = []
        for arcname, content in files + extra:
            if isinstance(content, bytes):
                wheel.writestr(arcname, content)
            else:
                wheel.write(content, arcname)
            names.append(arcname)
        wheel.writestr(f"{info}/RECORD", "".join(f"{n},,\n" for n in names + [f"{info}/RECORD"]))


def metadata_text(name, version, requires=(), extras=()):
    lines = ["Metadata-Version: 2.1", f"Name: {name}", f"Version: {version}"]
    lines += [f"Provides-Extra: {e}" for e in extras] + [f"Requires-Dist: {r}" for r in requires]
    return "\n".join(lines) + "\n"


def egg_info_metadata(egg_info):
    """PKG-INFO with Requires-Dist lines made from requires.txt ([extra] sections become markers)."""
    text = open(os.path.join(egg_info, "PKG-INFO")).read().split("\n\n")[0].rstrip("\n")
    requires, extras, extra = [], [], None
    requires_file = os.path.join(egg_info, "requires.txt")
    for line in (open(requires_file).read().splitlines() if os.path.exists(requires_file) else []):
        if line.startswith("["):
            extra = line.strip("[]")
            extras.append(extra)
        elif line.strip():
            requires.append(f'{line}; extra == "{extra}"' if extra else line)
    return text + "\n" + "".join(f"Provides-Extra: {e}\n" for e in extras) + "".join(f"Requires-Dist: {r}\n" for r in requires)


def unpack(deb, work):
    root = os.path.join(work, deb)
    subprocess.run(["dpkg-deb", "-x", glob.glob(os.path.join(work, f"{deb}_*.deb"))[0], root], check=True)
    return os.path.join(root, "usr/lib/python3/dist-packages")


def module_files(packages, top_level):
    files = []
    for top in top_level:
        for path in [os.path.join(packages, top), os.path.join(packages, top + ".py")]:
            if os.path.isfile(path):
                files.append((os.path.basename(path), path))
            for directory, _, names in os.walk(path):
                files += [(os.path.relpath(os.path.join(directory, n), packages), os.path.join(directory, n))
                          for n in names if not n.endswith(".pyc")]
    return files


def repack(folder, deb, work):
    packages = unpack(deb, work)
    infos = glob.glob(os.path.join(packages, "*.dist-info")) + glob.glob(os.path.join(packages, "*.egg-info"))
    if infos:
        name, version = os.path.basename(infos[0]).rsplit(".", 1)[0].split("-")[:2]
        metadata = (open(os.path.join(infos[0], "METADATA")).read() if infos[0].endswith("dist-info")
                    else egg_info_metadata(infos[0]))
        entry_points_file = os.path.join(infos[0], "entry_points.txt")
        entry_points = open(entry_points_file).read() if os.path.exists(entry_points_file) else None
        top_level = open(os.path.join(infos[0], "top_level.txt")).read().split()
    else:
        # The package ships no metadata: name and version come from the .deb's.
        name = deb.removeprefix("python3-")
        version = subprocess.run(["dpkg-deb", "-f", glob.glob(os.path.join(work, f"{deb}_*.deb"))[0], "Version"],
                                 capture_output=True, text=True, check=True).stdout.strip().split("-")[0]
        metadata, entry_points, top_level = metadata_text(name, version), None, [name]
    files = module_files(packages, top_level)
    if deb in BUNDLED:
        bundled_deb, requirement = BUNDLED[deb]
        bundled = unpack(bundled_deb, work)
        files += module_files(bundled, [os.path.basename(p) for p in glob.glob(os.path.join(bundled, "[!_]*"))
                                        if not p.endswith("-info")])
        metadata = metadata.replace(f"Requires-Dist: {requirement}\n", "")
    for index, (arcname, path) in enumerate(files):
        if arcname in PATCHES:
            text = open(path).read()
            for old, new in PATCHES[arcname]:
                text = text.replace(old, new)
            files[index] = (arcname, text.encode())
    write_wheel(folder, name, version, metadata, files, entry_points)


def main(folder):
    os.makedirs(folder, exist_ok=True)
    for name, version, requires in MADE_UP:
        write_wheel(folder, name, version, metadata_text(name, version, requires),
                    [(f"{name}/__init__.py", f"__version__ = '{version}'\n".encode())])
    bundled = os.path.join(os.path.dirname(ensurepip.__file__), "_bundled")
    for wheel in glob.glob(os.path.join(bundled, "setuptools-*.whl")):
        shutil.copy(wheel, folder)
    with tempfile.TemporaryDirectory() as work:
        downloads = DEBIAN + [deb for deb, _ in BUNDLED.values()]
        subprocess.run(["apt-get", "download", "-q", *downloads], cwd=work, check=True, capture_output=True)
        for deb in DEBIAN:
            repack(folder, deb, work)


if __name__ == "__main__":
    main(sys.argv[1])
