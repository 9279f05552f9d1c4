/*
 * Scan stages: each stage carries a name and one ScanStep phase, and turns a shared ScanContext
 * into a ScannerOutcome.
 */
using CalraRex.Scanner.Core.Model;

namespace CalraRex.Scanner.Core.Scanner;

public enum ScanStep { Procesos, Minecraft, Mods, Archivos, Integridad, Analisis }

/// <summary>Una etapa del escaneo.</summary>
public interface IScanner
{
    string Name { get; }
    ScanStep Step { get; }
    ScannerOutcome Run(ScanContext ctx);
}
