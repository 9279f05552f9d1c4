/*
 * Finds threads of one process whose start address lies outside every loaded module and is not in
 * image memory. It sorts the caller's module ranges for a binary search, then walks a system-wide
 * thread snapshot and keeps only the target's threads. For each one it reads the Win32 start
 * address and, if that address is outside the modules, asks VirtualQueryEx for the region type. At
 * most 20 anomalies are kept. The counts of inspected and unreadable threads decide whether the
 * result is Ok, Partial or Failed.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Platform;

namespace CalraRex.Scanner.Windows
{
    /// <summary>
    /// Hilos cuyo origen no resuelve ningún módulo cargado. Es una señal débil
    /// (algunos runtimes legítimos crean hilos desde manejadores anónimos).
    /// </summary>
    public sealed unsafe class WindowsThreadInspector : IThreadInspector
    {
        /// <summary>
        /// This limit applies only to the anomaly list; threads past it are still counted as
        /// inspected.
        /// </summary>
        const int MaxReported = 20;

        /// <summary>
        /// Module ranges are half-open, from BaseAddress to BaseAddress + Size, and are sorted by
        /// start for InAnyModule. The process handle is used only by VirtualQueryEx.
        /// </summary>
        public ThreadInspection Inspect(int pid, IReadOnlyList<RawModule> modules)
        {
            using SafeProcessHandle? process =
                WindowsProcessProvider.Open(pid, NativeMethods.PROCESS_QUERY_INFORMATION);
            if (process is null)
            {
                return new ThreadInspection(ScannerState.Failed, 0, [], "sin acceso al proceso");
            }

            (ulong Start, ulong End)[] ranges = modules
                .Select(m => (Start: m.BaseAddress, End: m.BaseAddress + m.Size))
                .OrderBy(r => r.Start)
                .ToArray();

            List<ThreadAnomaly> anomalies = [];
            int inspected = 0;
            int unreadable = 0;

            using NativeMethods.SafeKernelHandle snapshot = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPTHREAD, 0);
            if (snapshot.IsInvalid)
            {
                return new ThreadInspection(ScannerState.Failed, 0, anomalies, "CreateToolhelp32Snapshot falló");
            }

            NativeMethods.THREADENTRY32 entry = new() { dwSize = (uint)sizeof(NativeMethods.THREADENTRY32) };
            if (!NativeMethods.Thread32First(snapshot, &entry))
            {
                return new ThreadInspection(ScannerState.Failed, 0, anomalies, "Thread32First falló");
            }

            do
            {
                // The snapshot holds threads of all processes, so other processes' threads are
                // skipped before they are counted.
                if ((int)entry.th32OwnerProcessID != pid)
                {
                    continue;
                }
                inspected++;

                using NativeMethods.SafeKernelHandle thread = NativeMethods.OpenThread(NativeMethods.THREAD_QUERY_INFORMATION, false, entry.th32ThreadID);
                // A thread that can't be opened or queried counts as unreadable, not as an
                // anomaly.
                if (thread.IsInvalid)
                {
                    unreadable++;
                    continue;
                }

                // Reads the pointer-sized Win32 start address. A nonzero status or a zero address
                // counts as unreadable.
                if (NativeMethods.NtQueryInformationThread(thread, NativeMethods.ThreadQuerySetWin32StartAddress,
                        out nint startAddress, (uint)sizeof(nint), 0) != 0 || startAddress == 0)
                {
                    unreadable++;
                    continue;
                }

                ulong address = (ulong)startAddress;
                // An address inside a known module needs no further check.
                if (InAnyModule(ranges, address))
                {
                    continue;
                }

                // For an address outside every module, VirtualQueryEx describes the region that
                // holds it, and that region's type decides.
                if (NativeMethods.VirtualQueryEx(process, startAddress, out var memory,
                        (nuint)sizeof(NativeMethods.MEMORY_BASIC_INFORMATION)) == 0)
                {
                    unreadable++;
                    continue;
                }

                // La memoria de imagen (MEM_IMAGE) no se reporta; sí la privada o
                // mapeada, o cualquier otro tipo de región.
                if (memory.Type == 0x01000000)
                {
                    continue;
                }

                // Anomalies beyond MaxReported are dropped, and how many were dropped is not
                // reported.
                if (anomalies.Count < MaxReported)
                {
                    anomalies.Add(new ThreadAnomaly
                    {
                        ThreadId = (int)entry.th32ThreadID,
                        StartAddress = "0x" + address.ToString("x", System.Globalization.CultureInfo.InvariantCulture),
                        RegionType = memory.Type switch
                        {
                            0x00020000 => "MEM_PRIVATE",
                            0x00040000 => "MEM_MAPPED",
                            _ => "0x" + memory.Type.ToString("x", System.Globalization.CultureInfo.InvariantCulture),
                        },
                    });
                }
            } while (NativeMethods.Thread32Next(snapshot, &entry));

            // Demasiados hilos sin leer no es que el proceso sea extraño: es que no
            // hemos podido mirarlo, y la diferencia se cuenta aparte.
            ScannerState state = inspected == 0
                ? ScannerState.Failed
                : unreadable > inspected / 2 ? ScannerState.Partial : ScannerState.Ok;

            // For example, 10 inspected with 6 unreadable gives 6 > 5, so the state is Partial; 5
            // unreadable gives Ok. If no thread of this pid was found, the state is Failed.
            return new ThreadInspection(state, inspected, anomalies,
                unreadable > 0 ? $"{unreadable} hilos sin leer" : null);
        }

        /// <summary>
        /// Binary search over ranges that are sorted and must not overlap: an address below Start
        /// moves left, one at or past End moves right, otherwise it is inside. With ranges
        /// [0x1000,0x2000) and [0x5000,0x6000), 0x1fff is inside and 0x2000 is not. An empty array
        /// starts with hi = -1 and returns false.
        /// </summary>
        static bool InAnyModule((ulong Start, ulong End)[] ranges, ulong a)
        {
            int lo = 0, hi = ranges.Length - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (a < ranges[mid].Start) hi = mid - 1;
                else if (a >= ranges[mid].End) lo = mid + 1;
                else return true;
            }
            return false;
        }
    }
}
