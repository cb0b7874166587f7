/*
 * Holds the Python manifest file names that uv support matches on, plus two prebuilt scan
 * patterns: one for requirements-style files and one for setuptools or project manifests.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Uv;

public static class Constants
{
    /// <summary>
    /// A single comma-separated string holding four patterns, each name with and without a hyphen
    /// wildcard suffix.
    /// </summary>
    public const string RequirementsFileName =
        "requirements.txt,requirements-*.txt,requirement.txt,requirement-*.txt";

    public const string PyProjectTomlFile = "pyproject.toml";
    public const string SetupCfgFile = "setup.cfg";
    public const string SetupPyFile = "setup.py";
    public const string UvLockFile = "uv.lock";
    public const string ProxyEnvVarName = "https_proxy";
    public const string DefaultLanguageVersion = "3.13";

    public static readonly ScanFilePattern PipRequirementsScanPattern = new(RequirementsFileName);

    public static readonly ScanFilePattern PipSetupToolsScanPattern = new([PyProjectTomlFile, SetupCfgFile, SetupPyFile]);
}
