/*
 * Collects context about the machine: OS family, edition, display version and build, the OS and
 * process architectures, the processor count, and whether the current user is in the Administrator
 * role. The registry read and the identity check are each wrapped so that a failure leaves only
 * that piece null or false. The rest of the observation is still returned.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Platform;

namespace CalraRex.Scanner.Windows
{
    /// <summary>
    /// Contexto del sistema para interpretar los hallazgos. Nunca guarda el nombre de
    /// equipo ni de usuario.
    /// </summary>
    public sealed class WindowsSystemInfo : ISystemInfoProvider
    {
        public SystemObservation Get()
        {
            Version version = Environment.OSVersion.Version;

            string? edition = null, display = null;
            int? ubr = null;
            // A missing key or value leaves null. A value of another type also becomes null
            // through the as casts.
            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                edition = key?.GetValue("EditionID") as string;
                display = key?.GetValue("DisplayVersion") as string;
                ubr = key?.GetValue("UBR") as int?;
            }
            catch (Exception)
            {
            }

            // A partir de Windows 11 el número mayor no cambia (sigue siendo 10); la
            // familia se deduce por el build.
            string family = version.Build >= 22000
                ? "Windows 11"
                : version.Major == 10 ? "Windows 10" : $"Windows {version.Major}.{version.Minor}";

            bool elevated;
            try
            {
                using WindowsIdentity identity = WindowsIdentity.GetCurrent();
                elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                // Any failure while getting the identity or checking the role counts as not
                // elevated.
                elevated = false;
            }

            // For example, version 10.0.22631 with UBR 4037 and edition Professional gives OsBuild
            // "10.0.22631.4037" and an OsDescription starting "Windows 11 Professional". A build
            // below 22000 on major 10 gives "Windows 10", and 6.1 gives "Windows 6.1". Null or
            // empty parts are dropped before joining.
            return new SystemObservation
            {
                OsDescription = string.Join(' ', new[] { family, edition, display }.Where(s => !string.IsNullOrEmpty(s))),
                OsBuild = $"{version.Major}.{version.Minor}.{version.Build}" + (ubr is null ? "" : $".{ubr}"),
                Architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
                ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
                IsElevated = elevated,
                ProcessorCount = Environment.ProcessorCount,
            };
        }
    }
}
