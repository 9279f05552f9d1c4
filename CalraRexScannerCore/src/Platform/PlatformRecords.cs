/*
 * Immutable records carry raw process and module data, plus module-list and thread-inspection
 * results that pair a ScannerState with an optional error message.
 */
using CalraRex.Scanner.Core.Model;

namespace CalraRex.Scanner.Core.Platform;

public sealed record RawProcess(int Pid, int ParentPid, string Name);
public sealed record RawModule(string Path, ulong BaseAddress, ulong Size);

public sealed record ModuleListResult(ScannerState State, IReadOnlyList<RawModule> Modules, string? Error);
public sealed record ThreadInspection(
    ScannerState State,
    int ThreadCount,
    IReadOnlyList<ThreadAnomaly> Unbacked,
    string? Error);
