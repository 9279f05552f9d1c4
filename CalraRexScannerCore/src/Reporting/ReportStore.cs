using System.Globalization;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Serialization;

namespace CalraRex.Scanner.Core.Reporting;

/// <summary>E/S del informe: nombre de archivo y guardado.</summary>
public static class ReportStore
{
    /// <summary>Nombre de archivo sugerido: <c>informe-calrarex-AAAAMMDD-HHMMSS-ID.json</c> con la hora local.</summary>
    public static string DefaultFileName(ScanReport r)
    {
        // FinishedAt is the ISO UTC string written by Timestamps.Iso; the file name uses the local
        // time.
        var finished = DateTimeOffset.Parse(r.FinishedAt, CultureInfo.InvariantCulture).ToLocalTime();
        return "informe-calrarex-" + finished.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
               + "-" + r.ScanId[..8] + ".json";
    }

    /// <summary>Escribe el informe con escritura atómica (archivo temporal y luego mover).</summary>
    public static void Save(ScanReport report, string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // The temp file sits next to the target, so the move is a rename within the same directory
        // and overwrites any existing report.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, ReportBuilder.ToJsonBytes(report, indented: true));
        File.Move(tmp, path, overwrite: true);
    }
}
