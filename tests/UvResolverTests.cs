/*
 * Drives the uv-based Python resolvers through the container that ResolverHost builds. Manifests
 * are written to a temporary folder, the analyzers choose a resolver for each file, and the named
 * resolver's result is rendered as a flat text tree for comparison. Other tests call the
 * requirement parser, the tree-row parser, the flag collector or the configuration loader
 * directly. The expected trees depend on the packages the test environment provides, for example
 * alpha 1.0 pulling in beta 2.0 and gamma resolving to 1.5. The test that changes PATH restores it
 * in finally.
 */
using Autofac;
using MediatR;
using Microsoft.Extensions.Configuration;
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;
using Peldera.SourceResolver.Uv;
using Peldera.SourceResolver.Uv.CommandExecution;
using Peldera.SourceResolver.Uv.DependencyResolution;
using Peldera.SourceResolver.Uv.Parsers;
using static Tests.ResolverHost;

namespace Tests;

/// <summary>
/// Resolves through the uv stand-in and the wheel folder that scripts/with-stand-ins.sh sets up.
/// </summary>
public class UvResolverTests
{
    /// <summary>
    /// Names under which the resolvers are registered and looked up with ResolveNamed; the
    /// analyzers put the same strings in ResolveOptions.DependencyResolver.
    /// </summary>
    private const string Requirements = "UvRequirementsDependencyResolver";
    private const string SetupTools = "UvSetupToolsDependencyResolver";
    /// <summary>
    /// UseUvResolution enables the uv analyzers. A default ScanArguments chooses no file for a Uv
    /// resolver, as the analyzer test checks.
    /// </summary>
    private static readonly ScanArguments Uv = new() { UseUvResolution = true };
    /// <summary>
    /// ShouldResolvePartialResults enables the one-package-at-a-time fallback after a full
    /// resolution fails.
    /// </summary>
    private static readonly ScanArguments UvPartial = new() { UseUvResolution = true, ShouldResolvePartialResults = true };

    /// <summary>
    /// Each dependency as "name version marks", children indented below their parent.
    /// </summary>
    private static string Tree(DependencyResolutionResult result) =>
        string.Join(", ", result.Dependencies.Select(d =>
            $"{d.Id.Name} {d.Id.Version}{(d.IsDirectDependency ? " direct" : "")}{(d.IsDevelopment ? " dev" : "")}" +
            $"{(d.IsTestDependency ? " test" : "")}{(d.Children.Count > 0 ? $" [{string.Join(" ", d.Children.Select(c => c.Name))}]" : "")}"));

    [Fact]
    public async Task AnalyzerChoosesAResolverPerManifestAndSkipsTheRest()
    {
        // base.txt and deps/more.txt are expected in the result alongside requirements.txt, while
        // notes.txt, missing.txt and ../outside.txt are not. A pyproject.toml is routed by its
        // table: [project] goes to the project resolver, [tool.setuptools] to setuptools, and
        // [tool.poetry] gets no Uv choice.
        var folder = Folder(
            ("requirements.txt", "alpha==1.0\n-r base.txt\n-r missing.txt\n-r ../outside.txt\n"),
            // Files that reference each other, and themselves, end the walk.
            ("base.txt", "beta==2.0\n-r deps/more.txt\n"), ("deps/more.txt", "-r ../base.txt\n-r more.txt\n"),
            ("app/setup.py", ""), ("app/setup.cfg", ""),
            ("lib/setup.py", ""), ("lib/pyproject.toml", "[tool.setuptools]\n"),
            ("uvproject/pyproject.toml", "[project]\nname = \"x\"\n"),
            ("poetry/pyproject.toml", "[tool.poetry]\nname = \"y\"\n"),
            ("notes.txt", ""));
        using var container = Build(Uv);

        var chosen = await Analyze(container, folder);
        // Keeps only the Uv resolvers, since other analyzers in the container may choose the same
        // files for their own resolvers.
        Dictionary<string, string> UvChoices(IEnumerable<(string File, ResolveOptions Options)> choices) => choices
            .Where(c => c.Options.DependencyResolver.StartsWith("Uv")).ToDictionary(c => c.File, c => c.Options.DependencyResolver);

        Assert.Equal(new Dictionary<string, string>
        {
            ["requirements.txt"] = "UvRequirementsDependencyResolver",
            ["base.txt"] = "UvRequirementsDependencyResolver",
            ["deps/more.txt"] = "UvRequirementsDependencyResolver",
            ["app/setup.py"] = "UvSetupToolsDependencyResolver",
            ["app/setup.cfg"] = "UvSetupToolsDependencyResolver",
            ["lib/setup.py"] = "UvSetupToolsDependencyResolver",
            ["lib/pyproject.toml"] = "UvSetupToolsDependencyResolver",
            ["uvproject/pyproject.toml"] = "UvProjectDependencyResolver",
        }, UvChoices(chosen));
        // Every chosen file is stored for the scan.
        Assert.Subset(container.Resolve<StoreScanFiles>().StoredFiles.Select(f => Path.GetRelativePath(folder, f)).ToHashSet(),
            UvChoices(chosen).Keys.ToHashSet());
        // A container built without UseUvResolution must choose nothing for a Uv resolver over the
        // same folder.
        using var off = Build(new ScanArguments());
        Assert.Empty(UvChoices(await Analyze(off, folder)));
        // setup.cfg, and setup.py beside a pyproject.toml, are chosen but not resolved.
        Assert.Equal(DependencyResolverStatus.Failed, (await Resolve(container, folder, "app/setup.cfg", SetupTools)).Status);
        Assert.Equal(DependencyResolverStatus.Failed, (await Resolve(container, folder, "lib/setup.py", SetupTools)).Status);
    }

    [Fact]
    public async Task RequirementsResolveToTheInstalledTree()
    {
        // The comment line and the index option are not packages. The pin gives alpha 1.0, and the
        // range >=1.0,<2 is satisfied by gamma 1.5.
        var folder = Folder(("requirements.txt",
            "# pins and ranges\n--index-url https://index.invalid/simple\nalpha==1.0\ngamma>=1.0,<2\n"));
        using var container = Build(Uv);

        var result = await Resolve(container, folder, "requirements.txt", Requirements);

        Assert.Equal(DependencyResolverStatus.Success, result.Status);
        // Each direct dependency is listed with its children in brackets and is followed by those
        // children as separate entries without the direct mark.
        Assert.Equal("alpha 1.0 direct [beta], beta 2.0, gamma 1.5 direct [delta], delta 1.2", Tree(result));
    }

    [Fact]
    public async Task FailedRequirementsFallBackToOneByOneOnlyForPartialScans()
    {
        // The full container reports the failure. The partial one falls back to one package at a
        // time, keeps alpha with its child, and reports the other three requirements as potential
        // private packages.
        var folder = Folder(("requirements.txt",
            "alpha==1.0 ; python_version > '3'\n--trusted-host example.invalid\nprivate-thing==1.2  # comment\n" +
            "git+https://git.invalid/repo.git@v1.2#egg=Private_Pkg\nbare-private\n"));
        using var full = Build(Uv);
        using var partial = Build(UvPartial);

        var failed = await Resolve(full, folder, "requirements.txt", Requirements);
        var resolved = await Resolve(partial, folder, "requirements.txt", Requirements);

        Assert.Equal(DependencyResolverStatus.InstallDependenciesFailure, failed.Status);
        Assert.StartsWith("Uv package manager failed - ", failed.Message);
        Assert.Equal(DependencyResolverStatus.PartialSuccess, resolved.Status);
        Assert.Equal("alpha 1.0 direct [beta], beta 2.0", Tree(resolved));
        // Names are normalized: Private_Pkg from #egg= becomes private-pkg and takes v1.2 from the
        // @ reference. The unpinned bare name gets the version "latest".
        Assert.Equal(new[] { "private-thing 1.2", "private-pkg v1.2", "bare-private latest" },
            resolved.PotentialPrivatePackages.Select(p => $"{p.Name} {p.Version}"));
    }

    [Fact]
    public async Task WhenEveryStrategyFailsTheLastStrategysErrorIsReported()
    {
        // An unparsable requirement makes both the full and the one-by-one strategies fail.
        var folder = Folder(("requirements.txt", "no such >= package\n"));
        using var container = Build(UvPartial);

        var result = await Resolve(container, folder, "requirements.txt", Requirements);

        Assert.Equal(DependencyResolverStatus.InstallDependenciesFailure, result.Status);
        // The message nests: the outer prefix wraps the last strategy's message, which is itself
        // the package manager failure text.
        Assert.Equal("Uv package manager failed - Uv package manager failed", result.Message);
    }

    [Fact]
    public async Task UvProjectMarksGroupDependencies()
    {
        // Optional extras and dependency groups both become direct dependencies. The extra and the
        // dev group are marked dev, the test group is marked test, and transitive entries inherit
        // the mark, so delta under zeta is dev.
        var folder = Folder(("pyproject.toml",
            "[project]\nname = \"p\"\nversion = \"0.1.0\"\ndependencies = [\"alpha==1.0\"]\n" +
            "[project.optional-dependencies]\nextra1 = [\"epsilon\"]\n[dependency-groups]\ndev = [\"zeta\"]\ntest = [\"eta\"]\n"));
        using var container = Build(Uv);

        var result = await Resolve(container, folder, "pyproject.toml", "UvProjectDependencyResolver");

        Assert.Equal(DependencyResolverStatus.Success, result.Status);
        Assert.Equal("alpha 1.0 direct [beta], beta 2.0, epsilon 0.3 direct dev, zeta 3.0 direct dev [delta], " +
                     "delta 1.2 dev, eta 1.0 direct test", Tree(result));
    }

    [Fact]
    public async Task SetupToolsProjectReportsExtrasAsDevelopment()
    {
        // extras_require entries are reported as development. delta appears twice, once under
        // gamma as a runtime dependency and once under zeta marked dev, so a package is listed
        // once for each path that reaches it.
        var folder = Folder(("setup.py",
            "from setuptools import setup\nsetup(name='sample', version='0.1', py_modules=[], " +
            "install_requires=['gamma'], extras_require={'dev': ['zeta']})\n"));
        using var container = Build(Uv);

        var result = await Resolve(container, folder, "setup.py", SetupTools);

        Assert.Equal(DependencyResolverStatus.Success, result.Status);
        Assert.Equal("gamma 1.5 direct [delta], delta 1.2, zeta 3.0 direct dev [delta], delta 1.2 dev", Tree(result));
    }

    [Fact]
    public async Task SetupToolsManifestGivenRelativeToTheBaseDirectoryResolves()
    {
        // {0} fills in the package name, so each manifest is a distinct project.
        const string setup = "from setuptools import setup\nsetup(name='{0}', version='0.1', py_modules=[], install_requires=['gamma'])\n";
        var folder = Folder(("setup.py", string.Format(setup, "top")), ("sub/setup.py", string.Format(setup, "sub")));
        using var container = Build(Uv);
        // The setuptools resolution strategy is fetched by name and called directly with the base
        // folder and a relative manifest path, bypassing the analyzers.
        var resolution = container.ResolveNamed<IUvResolutionService>(nameof(SetupToolsResolution));

        // The current directory is not the base directory, so neither path may be read against it.
        foreach (var manifest in new[] { "setup.py", "sub/setup.py" })
        {
            // A new service on each iteration makes EndDependencyResolution return only this
            // manifest's result, which Single checks.
            var service = container.Resolve<IDependencyResolutionService>();
            await resolution.ResolveDependencies(service, container.Resolve<IUvCommandExecutor>(), folder, manifest);
            var result = service.EndDependencyResolution().Single();

            Assert.Equal((DependencyResolverStatus.Success, "gamma 1.5 direct [delta], delta 1.2"), (result.Status, Tree(result)));
        }
    }

    [Fact]
    public async Task MissingUvIsReportedAndEnvironmentInfoCarriesItsVersion()
    {
        var folder = Folder(("requirements.txt", "alpha==1.0\n"));
        using var container = Build(Uv);
        // The environment info request makes the collector record uv's version, which comes from
        // the uv executable on PATH.
        await container.Resolve<IMediator>().Send(new UvExecutionEnvironmentInfoRequest(ExecutionEnvironment.Uv));
        Assert.Equal("0.7.0", container.Resolve<ExecutionEnvironmentCollector>().Collected[ExecutionEnvironment.Uv].PackageManagerVersion);

        var path = Environment.GetEnvironmentVariable("PATH");
        // Drops every PATH entry that holds a uv file so the resolver cannot find it; splitting on
        // ':' assumes a Unix-style PATH.
        Environment.SetEnvironmentVariable("PATH", string.Join(':', path!.Split(':').Where(p => !File.Exists(Path.Combine(p, "uv")))));
        try
        {
            var result = await Resolve(container, folder, "requirements.txt", Requirements);
            Assert.Equal(DependencyResolverStatus.Unknown, result.Status);
            Assert.Equal("No Uv package manager is installed", result.Message);
        }
        finally
        {
            // Restored in finally so later tests still find uv.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void RequirementNamesLeaveOutExtrasOptionsAndUrls()
    {
        // Bracketed extras are dropped, and names are lowercased with '_' turned into '-'. Include
        // lines, option lines, editable installs and bare URLs yield no name, while #egg= and
        // "name @ url" give their names.
        var names = new UvRequirementsParser().ParsePackagesNames([
            "Extra_Pkg[security,socks]>=2.0", "-r base.txt", "--index-url https://index.invalid/simple", "-e .",
            "https://host/pkg-1.0-py3-none-any.whl", "git+https://host/repo.git#egg=Egg_Name", "named @ https://host/named.whl",
        ]);

        Assert.Equal(new[] { "extra-pkg", "egg-name", "named" }, names);
    }

    [Fact]
    public void NativeTreeRowsTakeTheirGroupFromTheNearestAnnotatedAncestor()
    {
        // Hierarchy is the depth below the root project line: a, t and e are 1, and their children
        // are 2. An extra annotation marks development and a group: test annotation marks test;
        // unannotated rows take the flag of their nearest annotated ancestor, so c under t is
        // test.
        var rows = UvTreeRow.ParseNativeProjectTree(
            "p v0.1.0\n├── a v1.0\n│   └── b v2.0\n├── t v1.0 (group: test)\n│   └── c v3.0\n└── e v1.0 (extra: http)\n");

        Assert.Equal(new[] { "a 1 False False", "b 2 False False", "t 1 False True", "c 2 False True", "e 1 True False" },
            rows.Select(r => $"{r.Name} {r.Hierarchy} {r.IsDevelopment} {r.IsTestDependency}"));
    }

    [Fact]
    public async Task FlagCollectorKeepsOnlyReachableIndexesAndConstraintsInsideTheProject()
    {
        // The file name with a space checks that kept constraint paths are quoted; outside.txt
        // sits above the project folder.
        var folder = Folder(("project/app/constraints.txt", "delta<2\n"), ("project/app/more constraints.txt", "delta<2\n"),
            ("outside.txt", "delta<2\n"));
        var app = Path.Combine(folder, "project", "app");
        var collector = new RequirementFileFlagCollector(new RestSharp.RestClient(), new System.IO.Abstractions.FileSystem());

        var index = Environment.GetEnvironmentVariable("S3_ENDPOINT");

        await collector.UpdateIndexOptions("--index-url https://index.invalid/simple");
        await collector.UpdateIndexOptions("-i not-a-url");
        await collector.UpdateIndexOptions($"--extra-index-url {index}/primary");
        await collector.UpdateIndexOptions($"--extra-index-url {index}/archive");
        collector.UpdateGeneralOptions("--trusted-host example.org");
        // Constraint paths are read against the app folder given here. Missing files and files
        // outside the project are dropped, and kept ones are written back as --constraint with
        // single-quoted paths.
        await collector.UpdateInstallOptions(app, "-c constraints.txt");
        await collector.UpdateInstallOptions(app, "-c \"more constraints.txt\"");
        await collector.UpdateInstallOptions(app, "--constraint missing.txt");
        await collector.UpdateInstallOptions(app, "-c ../../outside.txt");

        Assert.Equal($"--extra-index-url {index}/primary --extra-index-url {index}/archive --trusted-host example.org " +
                     "--constraint 'constraints.txt' --constraint 'more constraints.txt'", collector.GetOptions());
    }

    [Fact]
    public void ImagesSettingReadsUnsetImagesAsEmpty()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["UvImage"] = "uv:0.7" }).Build();

        // Keys missing from the configuration load as empty strings rather than null, as
        // PipPython27Image shows.
        var images = ConfigurationLoader.Load<IPackageManagerImagesConfiguration>(configuration);

        Assert.Equal("uv:0.7", images.UvImage);
        Assert.Equal("", images.PipPython27Image);
    }
}
