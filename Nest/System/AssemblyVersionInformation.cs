/*
 * Groups the assembly's title, description, configuration and version strings as internal
 * compile-time constants that only code in this assembly can read.
 */
namespace System
{
  static class AssemblyVersionInformation
  {
    internal const string AssemblyTitle = "Nest";
    internal const string AssemblyCopyright = "Elasticsearch 2017";
    internal const string AssemblyDescription = "NEST - official high level elasticsearch client";
    internal const string AssemblyCompany = "Elasticsearch";

    internal const string AssemblyConfiguration = "Release";
    
    /// <summary>
    /// The assembly version is a separate constant from the file and informational versions below,
    /// and its value differs from theirs.
    /// </summary>
    internal const string AssemblyVersion = "5.0.0";
    internal const string AssemblyFileVersion = "5.2.0";
    internal const string AssemblyInformationalVersion = "5.2.0";
  }
}
