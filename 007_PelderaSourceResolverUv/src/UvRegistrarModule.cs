/*
 * Registers every type in the uv assembly against its interfaces, with a new instance each time
 * one is resolved. It then adds the three dependency resolvers and three resolution services as
 * named registrations, so they can be picked by name, for example through IIndex.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.Uv.DependencyResolution;
using Module = Autofac.Module;
using System.Reflection;

namespace Peldera.SourceResolver.Uv;

public sealed class UvRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        // The names equal the class names, which matches the nameof keys used by UvResolveOptions
        // and by the resolvers' IIndex lookups.
        builder.RegisterType<UvRequirementsDependencyResolver>().Named<IDependencyResolver>(nameof(UvRequirementsDependencyResolver));
        builder.RegisterType<UvSetupToolsDependencyResolver>().Named<IDependencyResolver>(nameof(UvSetupToolsDependencyResolver));
        builder.RegisterType<UvProjectDependencyResolver>().Named<IDependencyResolver>(nameof(UvProjectDependencyResolver));
        
        builder.RegisterType<SetupToolsResolution>().Named<IUvResolutionService>(nameof(SetupToolsResolution));
        builder.RegisterType<RequirementsResolution>().Named<IUvResolutionService>(nameof(RequirementsResolution));
        builder.RegisterType<ProjectResolution>().Named<IUvResolutionService>(nameof(ProjectResolution));
    }
}
