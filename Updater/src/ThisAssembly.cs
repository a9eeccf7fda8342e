using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
  /// <summary>
  /// The assembly's configuration (e.g. Debug vs Release) used to define this instance.
  /// </summary>
  internal const string AssemblyConfiguration = "Release";
  /// <summary>
  /// The version number for this assembly.
  /// </summary>
  /// <remarks>
  /// This value is primarily for use by the build process and is not suitable for use at runtime.
  /// At runtime, the System.Reflection.AssemblyName.Version property returns the correct value for the assembly.
  /// </remarks>
  internal const string AssemblyFileVersion = "1.1.149.61058";
  /// <summary>
  /// The informational version of the product.
  /// </summary>
  /// <remarks>
  /// This value is primarily for use by the build process and is not suitable for use at runtime.
  /// At runtime, the System.Reflection.AssemblyName.Version property returns the correct value for the assembly.
  /// </remarks>
  internal const string AssemblyInformationalVersion = "1.1.149+ee820d8827";
  /// <summary>
  /// The value given to the AssemblyVersion attribute in source. It can contain a wildcard.
  /// </summary>
  internal const string AssemblyVersion = "1.1.0.0";
  /// <summary>
  /// The full SHA-1 hash of the HEAD commit from git.
  /// </summary>
  internal const string GitCommitId = "ee820d88279bd9b348914bc8b892dcb0c3be4fb6";
  /// <summary>
  /// The date of the commit.
  /// </summary>
  internal static readonly DateTime GitCommitDate = new DateTime(639231923890000000, DateTimeKind.Utc);
  /// <summary>
  /// The date that the HEAD commit was authored.
  /// </summary>
  internal static readonly DateTime GitCommitAuthorDate = new DateTime(639231923890000000, DateTimeKind.Utc);
  /// <summary>
  /// Indicates if this build is considered prerelease.
  /// </summary>
  internal const bool IsPrerelease = false;
  /// <summary>
  /// Indicates if the build version is considered a public release.
  /// </summary>
  internal const bool IsPublicRelease = true;
  /// <summary>
  /// Gets the name of the assembly.
  /// </summary>
  internal const string AssemblyName = "Updater";
  /// <summary>
  /// Gets the title of the assembly.
  /// </summary>
  internal const string AssemblyTitle = "Updater";
  /// <summary>
  /// Gets the root namespace of the assembly.
  /// </summary>
  internal const string RootNamespace = "Updater";
}
