[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.10.91.57434")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "2.5.8.64265";
    internal const string AssemblyInformationalVersion = "2.5.8+fb09ed7c94";
    internal const string AssemblyName = "fluxzytun";
    internal const string AssemblyTitle = "fluxzytun";
    internal const string AssemblyVersion = "2.5.0.0";
    internal const string GitCommitId = "fb09ed7c94e5932ac4145420487123a4f351da85";
    internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639272590230000000L, global::System.DateTimeKind.Utc);
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639272590230000000L, global::System.DateTimeKind.Utc);
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = false;
    internal const string RootNamespace = "Draretix.Interop.Tun2socks.Cli";
}
