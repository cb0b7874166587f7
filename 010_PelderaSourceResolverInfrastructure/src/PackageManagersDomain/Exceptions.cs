/*
 * Exceptions for failed package manager commands, each subclass fixing the
 * DependencyResolverStatus it reports. Code that catches PackageManagerException can therefore
 * read Status to set the result without knowing the concrete type. Each exception carries the
 * command, its error and output text, and the resolving module type, and Log writes them as
 * structured data on one warning.
 */
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions;

/// <summary>
/// A package manager command failed; Status is what the resolution reports for it.
/// </summary>
public abstract class PackageManagerException(string message, DependencyResolverStatus status,
    ResolvingModuleType resolvingModuleType, string command, string error, string output) : Exception(message)
{
    public DependencyResolverStatus Status { get; } = status;
    public ResolvingModuleType ResolvingModuleType { get; } = resolvingModuleType;
    public string Command { get; } = command;
    public string Error { get; } = error;
    public string Output { get; } = output;

    /// <summary>
    /// The exception itself is passed to the logger along with Message, and the anonymous object
    /// groups the command details as the entry's data.
    /// </summary>
    public void Log(IExtendedLogger logger) =>
        logger.Warning(Message, this, new { ResolvingModuleType, Command, Error, Output });
}

public sealed class PrerequisiteException(string message, ResolvingModuleType resolvingModuleType, string command,
    string error, string output)
    : PackageManagerException(message, DependencyResolverStatus.PrerequisiteFailure, resolvingModuleType, command, error, output);

public sealed class InstallDependenciesFailureException(string message, ResolvingModuleType resolvingModuleType,
    string command, string error, string output)
    : PackageManagerException(message, DependencyResolverStatus.InstallDependenciesFailure, resolvingModuleType, command, error, output);

public sealed class BuildDependenciesHierarchyException(string message, ResolvingModuleType resolvingModuleType,
    string command, string error, string output)
    : PackageManagerException(message, DependencyResolverStatus.BuildDependenciesHierarchyFailure, resolvingModuleType, command, error, output);

/// <summary>
/// Of the four subclasses, only this one adds data: the language whose version is not supported,
/// kept apart from the status.
/// </summary>
public sealed class LanguageVersionException(string message, ResolvingModuleType resolvingModuleType, string language,
    string command, string error, string output)
    : PackageManagerException(message, DependencyResolverStatus.LanguageVersionNotSupported, resolvingModuleType, command, error, output)
{
    public string Language { get; } = language;
}
