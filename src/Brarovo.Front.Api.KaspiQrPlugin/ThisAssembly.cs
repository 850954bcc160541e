/*
 * Constants describing the build of this assembly, produced by Nerdbank.GitVersioning:
 * configuration, file and informational versions, name, commit id, commit date and release flags.
 * Code can read them at run time without reflection.
 */
namespace Brarovo.Front.Api.KaspiQrPlugin
{
    [global::System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.4.231.31994")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static class ThisAssembly
    {
        internal const string AssemblyConfiguration = "Release";
        internal const string AssemblyFileVersion = "1.0.51.59747";
        internal const string AssemblyInformationalVersion = "1.0.51+63e9976e1f";
        internal const string AssemblyName = "Brarovo.Front.Api.KaspiQrPlugin";
        internal const string AssemblyTitle = "Brarovo.Front.Api.KaspiQrPlugin";
        /// <summary>
        /// AssemblyVersion is held separately from the file version, so it can stay fixed while the
        /// file version changes with each build.
        /// </summary>
        internal const string AssemblyVersion = "1.0.0.0";

        /// <summary>
        /// The commit id from nbgv
        /// </summary>
        internal const string GitCommitId = "63e9976e1fe30dc41228a3172fed79c57f6a365d";

        internal const bool IsPrerelease = false;
        internal const bool IsPublicRelease = true;
        internal const string RootNamespace = "Brarovo.Front.Api.KaspiQrPlugin";

        /// <summary>
        /// The commit date from nbgv
        /// </summary>
        internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639266917840000000L, global::System.DateTimeKind.Utc);
    }
}
