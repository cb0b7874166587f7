using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace Peldera.Infra;

/// <summary>
/// Loads a configuration interface whose members carry ConfigurationOptions: each member reads the
/// configuration value of its own name, once, when the interface is loaded.
/// </summary>
public static class ConfigurationLoader
{
    public static T Load<T>(IConfiguration configuration) where T : class
    {
        var values = new Dictionary<string, string?>();
        foreach (var property in typeof(T).GetProperties())
        {
            var options = property.GetCustomAttribute<ConfigurationOptionsAttribute>();
            var value = configuration[property.Name];
            if (value is null && options is not { AllowDefault: true })
            {
                throw new InvalidOperationException($"Configuration value {property.Name} is not set.");
            }

            values[$"get_{property.Name}"] = value ?? options!.DefaultValue;
        }

        var proxy = DispatchProxy.Create<T, ConfigurationProxy>();
        ((ConfigurationProxy)(object)proxy).Values = values;
        return proxy;
    }

    /// <summary>
    /// Answers each property getter of the loaded interface from the values read at load time.
    /// </summary>
    public class ConfigurationProxy : DispatchProxy
    {
        internal IReadOnlyDictionary<string, string?> Values { get; set; } = new Dictionary<string, string?>();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => Values[targetMethod!.Name];
    }
}
