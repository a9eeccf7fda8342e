using System;

[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
internal static class ThisAssembly {
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "1.1.115.61058";
    internal const string AssemblyInformationalVersion = "1.1.115+ee820d8827";
    internal const string AssemblyName = "Cyvivan Updater";
    internal const string AssemblyTitle = "Cyvivan Updater";
    internal const string AssemblyVersion = "1.1.0.0";
    internal const string GitCommitId = "ee820d88279bd9b348914bc8b892dcb0c3be4fb6";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "Cyvivan.Updater";

    internal static readonly System.DateTime GitCommitAuthorDate = new DateTime(639231923890000000, DateTimeKind.Utc);
    internal static readonly System.DateTime GitCommitDate = new DateTime(639231923890000000, DateTimeKind.Utc);
}
