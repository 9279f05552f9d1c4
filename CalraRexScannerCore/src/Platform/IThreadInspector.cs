/*
 * An abstraction that inspects a process's threads against its loaded module list.
 */
namespace CalraRex.Scanner.Core.Platform;

public interface IThreadInspector
{
    ThreadInspection Inspect(int pid, IReadOnlyList<RawModule> modules);
}
