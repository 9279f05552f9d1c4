/*
 * Interfaces that supply process lists, per-process details, loaded modules and a system snapshot;
 * the per-process lookups may return null.
 */
namespace CalraRex.Scanner.Core.Platform;

public interface IProcessProvider
{
    IReadOnlyList<RawProcess> ListProcesses();
    string? GetImagePath(int pid);
    string? GetCommandLine(int pid);
    bool? Is64Bit(int pid);
}

public interface IModuleProvider
{
    ModuleListResult ListModules(int pid);
}

public interface ISystemInfoProvider
{
    Model.SystemObservation Get();
}
