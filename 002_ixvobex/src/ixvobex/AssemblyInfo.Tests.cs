using System.Runtime.CompilerServices;

// ixvobex.csproj names the test assembly in an <InternalsVisibleTo> item, but Directory.Build.props
// turns GenerateAssemblyInfo off, so the SDK writes no attribute from it; this file gives it.
[assembly: InternalsVisibleTo("ixvobex.Tests")]
