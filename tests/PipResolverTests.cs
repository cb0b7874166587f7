/*
 * Tests pip resolution end to end and its parsers one by one. The integration tests lay out a
 * folder of requirement files, build a container with the given scan arguments, and run the
 * analyzers or a named resolver through the statically imported helpers. The parser tests feed pip
 * output text in directly. Graph flattens a result into one string, so each test states its whole
 * expected tree in a single comparison.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Peldera.Logging;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Pip;
using Peldera.SourceResolver.Pip.Parsers;
using static Tests.ResolverHost;

namespace Tests;

/// <summary>
/// Resolves through pip and the wheel folder that scripts/with-stand-ins.sh sets up.
/// </summary>
public class PipResolverTests
{
    /// <summary>
    /// Resolver names handed to Resolve; the quick one is also what quick analysis assigns.
    /// </summary>
    private const string Requirements = "PipRequirementsDependencyResolver";
    private const string Quick = "PipQuickRequirementsDependencyResolver";

    /// <summary>
    /// Each dependency becomes "name version", followed by " direct" and " private" when set and
    /// its children's names in brackets, all joined by ", " in result order; for example "alpha 1.0
    /// direct [beta]".
    /// </summary>
    private static string Graph(DependencyResolutionResult result) =>
        string.Join(", ", result.Dependencies.Select(d =>
            $"{d.Id.Name} {d.Id.Version}{(d.IsDirectDependency ? " direct" : "")}{(d.PotentialPrivate ? " private" : "")}" +
            $"{(d.Children.Count > 0 ? $" [{string.Join(" ", d.Children.Select(c => c.Name))}]" : "")}"));

    [Fact]
    public async Task RequirementsResolveToPipdeptreesGraph()
    {
        // requirements.txt pulls in base.txt with -r, and the analyzer also picks up base.txt as a
        // file of its own.
        var folder = Folder(("requirements.txt", "alpha==1.0\ngamma>=1.0,<2\n-r base.txt\n"), ("base.txt", "epsilon==0.3\n"));
        using var container = Build(new ScanArguments());

        Assert.Equal(new[] { "base.txt", "requirements.txt" }, (await Analyze(container, folder)).Select(c => c.File).Order());
        var result = await Resolve(container, folder, "requirements.txt", Requirements);

        Assert.Equal(DependencyResolverStatus.Ok, result.Status);
        // epsilon is direct because base.txt is included; beta and delta come in only through
        // alpha and gamma.
        Assert.Equal("alpha 1.0 direct [beta], beta 2.0, delta 1.2, epsilon 0.3 direct, gamma 1.5 direct [delta], pip 23.2.1 direct",
            Graph(result));
    }

    [Fact]
    public async Task FailedRequirementsArePartlyResolvedOnlyForPartialScans()
    {
        var folder = Folder(("requirements.txt", "alpha==1.0\nprivate-thing==1.2\n./dist/local_pkg-1.0-py3-none-any.whl\n"));
        using var full = Build(new ScanArguments());
        using var partial = Build(new ScanArguments { ShouldResolvePartialResults = true });

        var failed = await Resolve(full, folder, "requirements.txt", Requirements);
        var resolved = await Resolve(partial, folder, "requirements.txt", Requirements);

        Assert.Equal(DependencyResolverStatus.InstallDependenciesFailure, failed.Status);
        Assert.Equal("Pip package manager failed - Pip package manager failed", failed.Message);
        Assert.Equal(DependencyResolverStatus.PartiallyResolved, resolved.Status);
        // With partial results on, what did resolve is kept, the wheel is listed by its path as a
        // local package, and the package that failed becomes a potential private package.
        Assert.Equal("alpha 1.0 direct [beta], beta 2.0, pip 23.2.1 direct, local-pkg 1.0 direct", Graph(resolved));
        var local = resolved.Dependencies.Single(d => d.Id.Name == "local-pkg");
        Assert.Equal((ResolvingModuleType.Local, "./dist/local_pkg-1.0-py3-none-any.whl"),
            (local.ResolvingType, local.AdditionalData!.ResolvedUrl));
        Assert.Equal(new Package("private-thing", "1.2"), Assert.Single(resolved.PotentialPrivatePackages));
    }

    [Fact]
    public async Task QuickResolutionReadsOnlyValidPins()
    {
        // Only exact == pins are read. Comments, index options, range specifiers, the invalid name
        // and the -r include are skipped; extras, markers, trailing comments and --hash are
        // stripped; a local version label is kept.
        var folder = Folder(("requirements.txt",
            "# pins\n--index-url https://index.invalid/simple\nalpha==1.0\ngamma>=1.0,<2\nrequests[security] == 2.31.0 ; python_version > '3' # x\n" +
            "Bad_Name!==1.0\n-r base.txt\nhashed==1.0 --hash=sha256:abc\ntorch==2.1.0+cpu\n"), ("base.txt", "epsilon==0.3\n"));
        using var container = Build(new ScanArguments());

        var result = await Resolve(container, folder, "requirements.txt", Quick, quick: true);

        Assert.Equal(DependencyResolverStatus.Success, result.Status);
        Assert.Equal("alpha 1.0 direct, requests 2.31.0 direct, hashed 1.0 direct, torch 2.1.0+cpu direct", Graph(result));
        Assert.Contains(("base.txt", Quick), (await Analyze(container, folder, quick: true)).Select(c => (c.File, c.Options.DependencyResolver)));
    }

    [Fact]
    public void TextTreeRowsBecomeADependencyTree()
    {
        var service = new DependencyResolutionService();
        // Indented rows nest: a "name==version" row is top level, and each "- name [...installed:
        // V]" row is a child that takes its installed version.
        var rows = new PipOutputParserProvider().Parse(
            "alpha==1.0\n  - beta [required: >=1.0, installed: 2.0]\n    - delta [required: any, installed: 1.2]\ngamma==1.5\n  - delta [required: <2, installed: 1.2]\n");

        new PipOutputParserProvider().ResolveTreeDependencies(
            new DependencyServiceResolutionResult<PipTreeRow> { Dependencies = rows }, service);

        // delta sits under both beta and gamma yet appears once; the top-level rows are the direct
        // ones.
        Assert.Equal("alpha 1.0 direct [beta], beta 2.0 [delta], delta 1.2, gamma 1.5 direct [delta]",
            Graph(service.EndDependencyResolution().Single()));
    }

    [Fact]
    public void GraphNodesTakeThePotentialPrivateVersionAndTheirEdges()
    {
        var service = new DependencyResolutionService();
        var graph = "digraph {\n\talpha [label=\"alpha\\n1.0\"]\n\talpha -> beta [label=\">=1.0\"]\n\tbeta [label=\"beta\\n2.0\"]\n" +
                    "\talpha -> ghost [label=\"any\"]\n\tpip [label=\"pip\\n23.2.1\"]\n}\n";

        new PipOutputGraphParser(new ExtendedLogger(NullLogger<ExtendedLogger>.Instance))
            .Parse(service, new HashSet<string>(), [new Package("beta", "9.9")], graph);

        // beta takes the potential private version 9.9 and the private mark. alpha lists only beta
        // because the edge to ghost, which has no node, is dropped. pip has no incoming edge and
        // counts as direct.
        Assert.Equal("alpha 1.0 direct [beta], beta 9.9 private, pip 23.2.1 direct", Graph(service.EndDependencyResolution().Single()));
    }

    [Theory]
    [InlineData("Foo__Bar.baz-1.0-py3-none-any.whl", true, "foo-bar-baz", "1.0")]
    [InlineData("pkg-2.0-1build-py3-none-any.whl", true, "pkg", "2.0")]
    [InlineData("pkg-2.0-build-py3-none-any.whl", false, null, null)]
    [InlineData("pkg-2.0-py3-none.whl", false, null, null)]
    [InlineData("pkg-2.0.tar.gz", false, null, null)]
    public void WheelFileNamesGiveNameAndVersion(string file, bool parsed, string? name, string? version)
    {
        Assert.Equal((parsed, name, version), (PipWheelFilenameParser.TryParse(file, out var n, out var v), n, v));
    }

    [Fact]
    public void RequirementNamesAreNormalizedWithoutVersionsOrMarkers()
    {
        var names = new PipRequirementsParser().ParsePackagesNames([
            "My_Pkg>=1.0; python_version<'3.11'", "git+https://host/repo.git#egg=Egg_Name", "a>=1,<2", "", "plain.name",
            "Extra_Pkg[security,socks]>=2.0", "-r base.txt", "--index-url https://index.invalid/simple", "-e .",
            "https://host/pkg-1.0-py3-none-any.whl",
        ]);

        // Unlike in wheel names, dots stay. Markers, versions and extras are dropped, and the egg
        // fragment names the git line. Blank lines, option lines, -e lines and bare wheel URLs
        // give no name.
        Assert.Equal(new[] { "my-pkg", "egg-name", "a", "plain.name", "extra-pkg" }, names);
    }
}
