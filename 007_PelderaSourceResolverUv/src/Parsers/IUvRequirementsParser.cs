/*
 * Contract for extracting package names from the lines of a requirements file.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Uv.Parsers;

public interface IUvRequirementsParser
{
    IEnumerable<string> ParsePackagesNames(IEnumerable<string> requirementsFileLines);
}
