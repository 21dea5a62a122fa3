namespace Draretix
{
	/// <summary>
	/// Provides programmatic access to information about this assembly as last built.
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.10.91.57434")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	internal static class ThisAssembly
	{
		/// <summary>
		/// The version string from the AssemblyInformationalVersionAttribute.
		/// </summary>
		internal const string AssemblyInformationalVersion = "1.39.53+b272a6e838";

		/// <summary>
		/// The file version.
		/// </summary>
		internal const string AssemblyFileVersion = "1.39.53.45682";

		/// <summary>
		/// The version of the assembly.
		/// </summary>
		internal const string AssemblyVersion = "1.39.0.0";

		/// <summary>
		/// The SHA-1 commit ID of the HEAD commit.
		/// </summary>
		internal const string GitCommitId = "b272a6e838fec0d07743f71e936918687f70966e";

		/// <summary>
		/// The commit date of HEAD.
		/// </summary>
		internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639312190580000000L, global::System.DateTimeKind.Utc);

		/// <summary>
		/// The author date of the HEAD commit.
		/// </summary>
		internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639312190580000000L, global::System.DateTimeKind.Utc);

		/// <summary>
		/// A value indicating whether the HEAD commit is published to a public branch or not.
		/// </summary>
		internal const bool IsPublicRelease = true;

		/// <summary>
		/// A value indicating whether this version is a prerelease.
		/// </summary>
		internal const bool IsPrerelease = false;

		/// <summary>
		/// The "configuration" portion of the assembly version.
		/// </summary>
		internal const string AssemblyConfiguration = "Release";

		internal const string AssemblyName = "Draretix.Core";

		internal const string RootNamespace = "Draretix";
		internal const string AssemblyTitle = "Draretix.Core";
	}
}
