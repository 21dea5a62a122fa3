namespace Draretix.Interop.Privilege
{
    /// <summary>
    /// Metadata about the Git repository and project from which
    /// this assembly was built.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.10.91.57434")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static class ThisAssembly
    {
        /// <summary>
        /// The entire version expression, as specified in version.json.
        /// </summary>
        internal const string AssemblyInformationalVersion = "2.6.4+142d0ed1a5";

        /// <summary>
        /// The assembly version specified in version.json.
        /// </summary>
        internal const string AssemblyVersion = "2.6.0.0";

        /// <summary>
        /// The assembly file version. Uniquely identifies this build.
        /// </summary>
        internal const string AssemblyFileVersion = "2.6.4.5165";

        /// <summary>
        /// The configuration (e.g. Debug/Release) of the build.
        /// </summary>
        internal const string AssemblyConfiguration = "Release";

        /// <summary>
        /// The title of the project, as specified in version.json.
        /// </summary>
        internal const string AssemblyTitle = "Draretix.Interop.Privilege";

        /// <summary>
        /// The name of the assembly.
        /// </summary>
        internal const string AssemblyName = "Draretix.Interop.Privilege";

        /// <summary>
        /// The root namespace of the project.
        /// </summary>
        internal const string RootNamespace = "Draretix.Interop.Privilege";

        /// <summary>
        /// <c>true</c> if the assembly was built with a public release configuration.
        /// </summary>
        internal const bool IsPublicRelease = false;

        /// <summary>
        /// <c>true</c> if the assembly was built with a pre-release configuration.
        /// </summary>
        internal const bool IsPrerelease = false;

        /// <summary>
        /// The full Git commit ID of the commit from which this assembly was built.
        /// </summary>
        internal const string GitCommitId = "142d0ed1a5252aed28cf77e11426a76e3a348e2d";

        /// <summary>
        /// The authored timestamp of the commit from which this assembly was built.
        /// </summary>
        internal static readonly System.DateTime GitCommitDate = new System.DateTime(639312884560000000L, System.DateTimeKind.Utc);

        /// <summary>
        /// The authored timestamp of the commit from which this assembly was built.
        /// </summary>
        internal static readonly System.DateTime GitCommitAuthorDate = new System.DateTime(639312884560000000L, System.DateTimeKind.Utc);
    }
}
