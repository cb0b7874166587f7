using System.Diagnostics;

namespace Peldera.SourceResolver.CommandExecution;

/// <summary>
/// Runs each command on this machine as bash -c "command": the command is written for that double
/// quoting, so an escaped \" inside it reaches bash as a plain quote. A command that outlives its
/// timeout is killed and ends with exit code -1.
/// </summary>
public sealed class LocalCommandExecutor : ICommandExecutor
{
    public async Task<CommandResult> ExecuteCommand(CommandRequest request,
        CommandExecutionTimeout timeout = CommandExecutionTimeout.Default)
    {
        var startInfo = new ProcessStartInfo("bash", $"-c \"{request.Command}\"")
        {
            WorkingDirectory = string.IsNullOrEmpty(request.WorkingDirectory)
                ? Environment.CurrentDirectory
                : request.WorkingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (name, value) in request.EnvironmentVariables ?? new Dictionary<string, string>())
        {
            startInfo.Environment[name] = value;
        }

        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var timer = new CancellationTokenSource(TimeSpan.FromSeconds((int)timeout));
        try
        {
            await process.WaitForExitAsync(timer.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            return new CommandResult(-1, await output, await error + $"Command timed out after {(int)timeout} s.");
        }

        return new CommandResult(process.ExitCode, await output, await error);
    }

    public async Task<CommandResult> ExecuteCommandAndReadOutputFile(CommandRequest request,
        CommandExecutionTimeout timeout = CommandExecutionTimeout.Default)
    {
        var outputFile = Path.GetTempFileName();
        try
        {
            var result = await ExecuteCommand(request with { Command = $"{request.Command} > {outputFile}" }, timeout);
            return result with { Output = await File.ReadAllTextAsync(outputFile) };
        }
        finally
        {
            File.Delete(outputFile);
        }
    }
}
