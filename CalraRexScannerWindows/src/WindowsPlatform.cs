using System.Runtime.InteropServices;
using CalraRex.Scanner.Core.Platform;

namespace CalraRex.Scanner.Windows
{
    /// <summary>
    /// Construye los servicios del sistema para Windows.
    /// </summary>
    public static class WindowsPlatform
    {
        /// <summary>
        /// Folders runs once here, so a Downloads folder moved later is not seen by this instance.
        /// </summary>
        public static PlatformServices Create() => new(
            new WindowsProcessProvider(),
            new WindowsModuleProvider(),
            new WindowsThreadInspector(),
            new WindowsSignatureVerifier(),
            new WindowsVersionInfoReader(),
            new WindowsSystemInfo(),
            Folders());

        /// <summary>
        /// Carpeta de descargas real: la Shell conoce la carpeta aunque el usuario la
        /// haya movido de %USERPROFILE%\Downloads. Sustituye al candidato por defecto.
        /// </summary>
        public static KnownFolders Folders()
        {
            // The environment-based folders come first so that every failure path still returns a
            // usable set.
            KnownFolders fallback = KnownFolders.FromEnvironment();
            try
            {
                if (NativeMethods.SHGetKnownFolderPath(NativeMethods.FOLDERID_Downloads, 0, 0, out nint ptr) == 0 && ptr != 0)
                {
                    try
                    {
                        // Only Downloads is replaced; the other folders stay as they were.
                        return fallback with { Downloads = Marshal.PtrToStringUni(ptr) ?? fallback.Downloads };
                    }
                    finally
                    {
                        // The shell allocates the path string with the COM allocator, so it must
                        // be freed here even when the copy succeeds.
                        NativeMethods.CoTaskMemFree(ptr);
                    }
                }
            }
            catch (Exception)
            {
            }
            return fallback;
        }
    }
}
