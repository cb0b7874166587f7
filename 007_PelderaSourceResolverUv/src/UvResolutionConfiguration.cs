/*
 * Lists the manifest patterns uv supports; the property builds a new ScanFilePattern on every read
 * from the requirements patterns and four fixed file names.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Uv;

internal sealed class UvResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new([Constants.RequirementsFileName, Constants.PyProjectTomlFile, Constants.SetupCfgFile, Constants.SetupPyFile, Constants.UvLockFile]);
}
