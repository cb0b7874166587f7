/*
 * Contract for collecting option flags from requirement-file lines, grouped as index, general and
 * install options, and returned as one string.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Uv.CommandExecution
{
    internal interface IRequirementFileFlagCollector
    {
        string GetOptions();
        Task UpdateIndexOptions(string requirementLine);
        void UpdateGeneralOptions(string requirementLine);
        Task UpdateInstallOptions(string directoryName, string requirementLine);
    }
}
