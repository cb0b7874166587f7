/*
 * Value-equal record that pairs a wheel's name and version with an original URL string.
 */
namespace Peldera.SourceResolver.Pip.Models;

public sealed record ResolvedLocalWheel(string Name, string Version, string OriginalUrl);
