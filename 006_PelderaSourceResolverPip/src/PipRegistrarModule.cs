using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.Pip.DependencyResolution;
using Peldera.SourceResolver.Pip.QuickResolution;
using Peldera.SourceResolver.Uv.CommandExecution;
using Module = Autofac.Module;

namespace Peldera.SourceResolver.Pip;

/// <summary>
/// Registers every type of the anchor assembly by its interfaces, the flag collector it shares with
/// uv, then the named resolvers and resolution services.
/// </summary>
public sealed class PipRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();
        builder.RegisterType<RequirementFileFlagCollector>().As<IRequirementFileFlagCollector>();

        // Resolvers are registered by the names the resolve options carry.
        builder.RegisterType<PipRequirementsDependencyResolver>().Named<IDependencyResolver>(nameof(PipRequirementsDependencyResolver));
        builder.RegisterType<PipQuickRequirementsDependencyResolver>().Named<IDependencyResolver>(nameof(PipQuickRequirementsDependencyResolver));
        builder.RegisterType<RequirementsResolution>().Named<IPipResolutionService>(nameof(RequirementsResolution));
    }
}
