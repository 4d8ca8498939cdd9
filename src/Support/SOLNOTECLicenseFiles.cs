/*
 * Helpers about the driver's own files: the version text of a driver assembly.
 */
using System.Reflection;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECLicenseFiles
    {
        // The version of the assembly as text, empty when it has none
        public static string driverVersion(Assembly assembly)
        {
            return assembly.GetName().Version?.ToString() ?? "";
        }
    }
}
