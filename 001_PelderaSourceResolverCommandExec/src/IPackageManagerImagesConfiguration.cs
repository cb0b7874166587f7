/*
 * Declares read-only settings that each hold the container image name for one package manager, or
 * for one language-runtime version of it. Tools that depend on a runtime get one property per
 * version: Gradle per JDK, Poetry and pip per Python, NuGet per .NET. A caller picks the property
 * that matches the tool, and the runtime version where there are several, and reads one string.
 * All of the properties carry the same ConfigurationOptions attribute, so they share one default
 * rule.
 */
using Peldera.Infra;

namespace Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;

/// <summary>
/// Has only getters, so whoever consumes this interface cannot change the image names through it.
/// </summary>
public interface IPackageManagerImagesConfiguration
{
    #region npm

    /// <summary>
    /// AllowDefault lets this key be left unset; DefaultValue gives the string used when it is.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string NpmImage { get; }

    #endregion

    #region composer

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string ComposerImage { get; }

    #endregion

    #region bower

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string BowerImage { get; }

    #endregion

    #region maven

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string MavenImage { get; }

    #endregion

    #region cocoapods

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string CocoaPodsImage { get; }

    #endregion

    #region cpan

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string CpanImage { get; }

    #endregion

    #region gomodules

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string GoModulesImage { get; }

    #endregion

    #region ivy

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string IvyImage { get; }

    #endregion

    #region gradle

    /// <summary>
    /// Gradle has five JDK-specific entries (8, 11, 17, 21, 25), so code choosing a Gradle image
    /// must resolve the JDK version first.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string GradleJdk8Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string GradleJdk11Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string GradleJdk17Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string GradleJdk21Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string GradleJdk25Image { get; }

    #endregion

    #region poetry

    /// <summary>
    /// Poetry covers Python 3.11 to 3.14 only.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PoetryPython311Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PoetryPython312Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PoetryPython313Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PoetryPython314Image { get; }

    #endregion

    #region ruby

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string RubyImage { get; }

    #endregion

    #region sbt

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string SbtImage { get; }

    #endregion

    #region yarn

    /// <summary>
    /// Yarn has its own key apart from npm, so the two can name different images.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string YarnImage { get; }

    #endregion

    #region nuget

    /// <summary>
    /// NuGet has a single entry, for .NET 10.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string NugetDotnet10Image { get; }

    #endregion

    #region pip

    /// <summary>
    /// Unlike Poetry, pip also has a Python 2.7 entry, giving five versions in total.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PipPython27Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PipPython311Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PipPython312Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PipPython313Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PipPython314Image { get; }

    #endregion

    #region swiftpm

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string SwiftPmImage { get; }

    #endregion

    #region uv

    /// <summary>
    /// uv has one entry with no Python version split.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string UvImage { get; }

    #endregion
}
