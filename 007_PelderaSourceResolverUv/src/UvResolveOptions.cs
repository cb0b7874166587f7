/*
 * Options for Pip-typed dependencies that default to the requirements resolver.
 * FileShouldNotBeResolved is false by default and can be set later; when true, the project and
 * setuptools resolvers skip uv.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Uv.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Uv;

internal sealed class UvResolveOptions(string dependencyResolver = nameof(UvRequirementsDependencyResolver), bool fileShouldNotBeResolved = false) : ResolveOptions(DependencyType.Pip, dependencyResolver)
{
    public bool FileShouldNotBeResolved { get; set; } = fileShouldNotBeResolved;
}
