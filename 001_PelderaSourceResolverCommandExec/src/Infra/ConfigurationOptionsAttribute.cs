namespace Peldera.Infra;

/// <summary>
/// Marks a member of a configuration interface that ConfigurationLoader reads; with AllowDefault an
/// unset value reads as DefaultValue instead of failing the load.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ConfigurationOptionsAttribute : Attribute
{
    public bool AllowDefault { get; init; }

    public string? DefaultValue { get; init; }
}
