using System.Diagnostics;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Platform;

namespace CalraRex.Scanner.Windows
{
    /// <summary>
    /// Metadatos de versión del ejecutable, como apoyo adicional a la identificación.
    /// </summary>
    public sealed class WindowsVersionInfoReader : IVersionInfoReader
    {
        /// <summary>
        /// Returns null when the file can't be read or carries no identifying metadata, so callers
        /// never get an all-null record.
        /// </summary>
        public VersionData? Read(string path)
        {
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                VersionData data = new()
                {
                    ProductName = Clean(info.ProductName),
                    CompanyName = Clean(info.CompanyName),
                    FileDescription = Clean(info.FileDescription),
                    FileVersion = Clean(info.FileVersion),
                    OriginalFilename = Clean(info.OriginalFilename),
                };

                // La versión sola no identifica nada, así que un recurso sin
                // metadatos de aplicación no aporta nada y se omite.
                return data.ProductName is null && data.CompanyName is null
                    && data.FileDescription is null && data.OriginalFilename is null
                    ? null
                    : data;
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Whitespace-only strings become null so the emptiness check in Read treats them as
        /// missing; for example "  App " becomes "App".
        /// </summary>
        internal static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
