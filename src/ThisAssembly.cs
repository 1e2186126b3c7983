using System;


/// <summary>
/// Provides easy constant access to version and source control information from MSBuild evaluations.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.4.255.64262")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
internal static class ThisAssembly {
    /// <summary>
    /// The Git commit ID for the most recent commit.
    /// </summary>
    internal const string GitCommitId = "ac5d9b4e08e9e3745b734a9aa4b793cb5f6265f6";
    
    /// <summary>
    /// The time at which HEAD was last committed.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(637830308640000000L, DateTimeKind.Utc);

    /// <summary>
    /// The version specified in the assembly's AssemblyVersionAttribute, and used at build time.
    /// </summary>
    internal const string AssemblyVersion = "0.16.0.0";

    /// <summary>
    /// The version specified in the assembly's AssemblyInformationalVersionAttribute, and used at build time.
    /// </summary>
    internal const string AssemblyInformationalVersion = "0.16.1+ac5d9b4e08";

    /// <summary>
    /// The version specified in the assembly's AssemblyFileVersionAttribute, and used at build time.
    /// </summary>
    internal const string AssemblyFileVersion = "0.16.1.23980";

    /// <summary>
    /// The configuration used for the build.
    /// </summary>
    /// <remarks>
    /// This is typically "Debug" or "Release", but can be arbitrary.
    /// </remarks>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// A value indicating whether the build is from the public release branch.
    /// </summary>
    /// <remarks>
    /// This can be used to define different logic for release versus pre-release builds.
    /// </remarks>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// A value indicating whether the build is from a prerelease branch.
    /// </summary>
    /// <remarks>
    /// This can be used to define different logic for release versus pre-release builds.
    /// </remarks>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// The name of the assembly.
    /// </summary>
    internal const string AssemblyName = "sdb";

    /// <summary>
    /// The assembly title.
    /// </summary>
    internal const string AssemblyTitle = "sdb";

    /// <summary>
    /// The name of the project.
    /// </summary>
    /// <remarks>
    /// This is the root namespace used for the project, typically named "RootNamespace" in the project file.
    /// </remarks>
    internal const string RootNamespace = "AX.Simatic.Debug.CLI";
}
