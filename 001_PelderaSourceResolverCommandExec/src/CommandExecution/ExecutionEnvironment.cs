namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

/// <summary>
/// Where a package manager's commands run: the default environment, or the one set up for uv.
/// </summary>
public sealed record ExecutionEnvironment(string Name)
{
    public static readonly ExecutionEnvironment Default = new(nameof(Default));
    public static readonly ExecutionEnvironment Uv = new(nameof(Uv));

    public override string ToString() => Name;
}
