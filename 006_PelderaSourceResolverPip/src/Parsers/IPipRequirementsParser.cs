/*
 * Maps the lines of a requirements file to a sequence of package name strings.
 */
namespace Peldera.SourceResolver.Pip.Parsers;

public interface IPipRequirementsParser
{
    IEnumerable<string> ParsePackagesNames(IEnumerable<string> requirementsFileLines);
}
