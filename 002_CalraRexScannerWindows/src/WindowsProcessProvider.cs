using System.ComponentModel;
using System.Runtime.InteropServices;
using CalraRex.Scanner.Core.Platform;

namespace CalraRex.Scanner.Windows
{
    public sealed unsafe partial class WindowsProcessProvider : IProcessProvider
    {
        public IReadOnlyList<RawProcess> ListProcesses()
        {
            List<RawProcess> result = new(256);

            using NativeMethods.SafeKernelHandle snapshot = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPPROCESS, 0);
            if (snapshot.IsInvalid)
            {
                // Without a snapshot there is no partial list to return, so the failure is raised
                // instead of returning an empty list.
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "CreateToolhelp32Snapshot");
            }

            NativeMethods.PROCESSENTRY32W entry = new()
            {
                dwSize = (uint)sizeof(NativeMethods.PROCESSENTRY32W),
            };

            if (!NativeMethods.Process32FirstW(snapshot, &entry))
            {
                // If the first entry fails, the snapshot holds no processes and the result is an
                // empty list.
                return result;
            }

            do
            {
                result.Add(new RawProcess((int)entry.th32ProcessID, (int)entry.th32ParentProcessID, new string(entry.szExeFile)));
                // dwSize is set again before each next call because Process32NextW checks it.
                entry.dwSize = (uint)sizeof(NativeMethods.PROCESSENTRY32W);
            } while (NativeMethods.Process32NextW(snapshot, &entry));

            return result;
        }

        /// <summary>
        /// Abre el proceso solo el tiempo necesario. Devuelve null cuando el acceso
        /// está denegado o el proceso ya no existe, sin obligar a solicitar elevación.
        /// </summary>
        internal static Microsoft.Win32.SafeHandles.SafeProcessHandle? Open(int pid, uint access)
        {
            // bInheritHandle is false, so the handle never leaks into child processes.
            Microsoft.Win32.SafeHandles.SafeProcessHandle handle = NativeMethods.OpenProcess(access, false, pid);
            if (handle.IsInvalid)
            {
                handle.Dispose();
                return null;
            }
            return handle;
        }

        public string? GetCommandLine(int pid) =>
            CommandLineFromKernel(pid) ?? CommandLineFromPeb(pid);

        public bool? Is64Bit(int pid)
        {
            // On a 32-bit OS no process can be 64-bit, so the answer needs no handle.
            if (!Environment.Is64BitOperatingSystem)
            {
                return false;
            }
            using Microsoft.Win32.SafeHandles.SafeProcessHandle? handle = Open(pid, NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION);
            if (handle is null)
            {
                return null;
            }
            // Under WOW64 the process is 32-bit on a 64-bit OS; if the query fails the answer is
            // unknown (null), not false.
            return NativeMethods.IsWow64Process(handle, out bool wow64) ? !wow64 : null;
        }
    }
}
