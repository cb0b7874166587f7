using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.CommandExecution;

public sealed record CommandResult(int ExitCode, string Output, string Error)
{
    public bool Success => ExitCode == 0;
}

/// <summary>
/// A shell command to run in a working folder (empty: the current one), with extra environment
/// variables.
/// </summary>
public sealed record CommandRequest(
    string WorkingDirectory,
    string Command,
    IDictionary<string, string>? EnvironmentVariables,
    ExecutionEnvironment? ExecutionEnvironment)
{
    public CommandRequest(string workingDirectory, string command, ExecutionEnvironment? executionEnvironment)
        : this(workingDirectory, command, null, executionEnvironment)
    {
    }
}

/// <summary>
/// How long a command may run, in seconds, before it is stopped.
/// </summary>
public enum CommandExecutionTimeout
{
    Default = 600,
    SlowCommand = 900,
    ExtraSlowCommand = 1800,
}

public interface ICommandExecutor
{
    Task<CommandResult> ExecuteCommand(CommandRequest request,
        CommandExecutionTimeout timeout = CommandExecutionTimeout.Default);

    /// <summary>
    /// Runs the command with its standard output sent to a file, and returns that file's content as
    /// the output.
    /// </summary>
    Task<CommandResult> ExecuteCommandAndReadOutputFile(CommandRequest request,
        CommandExecutionTimeout timeout = CommandExecutionTimeout.Default);
}
