using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

[assembly: AssemblyVersion(ThisAssembly.AssemblyVersion)]
[assembly: AssemblyFileVersion(ThisAssembly.AssemblyFileVersion)]
[assembly: AssemblyInformationalVersion(ThisAssembly.AssemblyInformationalVersion)]
[assembly: AssemblyProduct(ThisAssembly.RootNamespace)]
[assembly: AssemblyTitle(ThisAssembly.AssemblyTitle)]

[ExcludeFromCodeCoverage]
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
internal static class ThisAssembly
{
    internal const string AssemblyVersion = "1.0.0.0";
    internal const string AssemblyFileVersion = "1.0.9.16534";
    internal const string AssemblyInformationalVersion = "1.0.9+40965ea841";
    internal const string AssemblyName = "Resto.Front.Api.talvedor";
    internal const string AssemblyTitle = "Resto.Front.Api.talvedor";
    internal const string AssemblyConfiguration = "Release";
    internal const string RootNamespace = "Resto.Front.Api.talvedor";
    internal const string GitCommitId = "40965ea841721fee25905eb4eab808fda7cebb9a";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal static readonly DateTime GitCommitDate = new DateTime(639319026640000000L, DateTimeKind.Utc);
    internal static readonly DateTime GitCommitAuthorDate = new DateTime(639319026640000000L, DateTimeKind.Utc);
}
