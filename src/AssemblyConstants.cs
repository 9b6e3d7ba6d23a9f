[assembly: System.Reflection.AssemblyVersion(AssemblyConstants.Version)]

/// <summary>
/// Holds the assembly version string as a compile-time constant.
/// </summary>
internal static class AssemblyConstants
{
    public const string Version = "1.2.2024.10150";
}
