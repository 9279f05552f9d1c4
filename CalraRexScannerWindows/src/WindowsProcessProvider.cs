using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using CalraRex.Scanner.Core.Platform;

namespace CalraRex.Scanner.Windows
{
    public sealed unsafe class WindowsProcessProvider : IProcessProvider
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
        internal static SafeProcessHandle? Open(int pid, uint access)
        {
            // bInheritHandle is false, so the handle never leaks into child processes.
            SafeProcessHandle handle = NativeMethods.OpenProcess(access, false, pid);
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
            using SafeProcessHandle? handle = Open(pid, NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION);
            if (handle is null)
            {
                return null;
            }
            // Under WOW64 the process is 32-bit on a 64-bit OS; if the query fails the answer is
            // unknown (null), not false.
            return NativeMethods.IsWow64Process(handle, out bool wow64) ? !wow64 : null;
        }

        public string? GetImagePath(int pid)
        {
            using SafeProcessHandle? handle = Open(pid, NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION);
            if (handle is null)
            {
                return null;
            }
            // 32768 characters covers an extended-length path; size goes in as the buffer length
            // and comes back as the characters written, without the terminator.
            char[] buffer = new char[32768];
            uint size = (uint)buffer.Length;
            fixed (char* p = buffer)
            {
                return NativeMethods.QueryFullProcessImageNameW(handle, 0, p, ref size) ? new string(p, 0, (int)size) : null;
            }
        }

        /// <summary>
        /// Línea de comandos que guarda el kernel (ProcessCommandLineInformation, Windows 8.1 y
        /// posteriores); basta con el acceso limitado.
        /// </summary>
        private static string? CommandLineFromKernel(int pid)
        {
            using SafeProcessHandle? handle = Open(pid, NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION);
            if (handle is null)
            {
                return null;
            }
            // The first call only asks for the size; an older system that does not know the
            // class returns no size at all.
            NativeMethods.NtQueryInformationProcess(handle, NativeMethods.ProcessCommandLineInformation, null, 0, out uint needed);
            if (needed < (uint)sizeof(NativeMethods.UNICODE_STRING))
            {
                return null;
            }
            byte[] buffer = new byte[needed];
            fixed (byte* p = buffer)
            {
                if (NativeMethods.NtQueryInformationProcess(handle, NativeMethods.ProcessCommandLineInformation, p, needed, out _) != 0)
                {
                    return null;
                }
                // The buffer starts with a UNICODE_STRING whose Buffer points into the same block.
                NativeMethods.UNICODE_STRING* text = (NativeMethods.UNICODE_STRING*)p;
                return text->Buffer == 0 ? "" : new string((char*)text->Buffer, 0, text->Length / 2);
            }
        }

        /// <summary>
        /// Alternativa: lee RTL_USER_PROCESS_PARAMETERS.CommandLine desde el PEB. Solo para un proceso
        /// del mismo número de bits que el escáner, cuyo PEB tiene la misma disposición.
        /// </summary>
        private string? CommandLineFromPeb(int pid)
        {
            if (Is64Bit(pid) != Environment.Is64BitProcess)
            {
                return null;
            }
            using SafeProcessHandle? handle = Open(pid, NativeMethods.PROCESS_QUERY_INFORMATION | NativeMethods.PROCESS_VM_READ);
            if (handle is null)
            {
                return null;
            }
            NativeMethods.PROCESS_BASIC_INFORMATION pbi;
            if (NativeMethods.NtQueryInformationProcess(handle, NativeMethods.ProcessBasicInformation, &pbi,
                    (uint)sizeof(NativeMethods.PROCESS_BASIC_INFORMATION), out _) != 0 || pbi.PebBaseAddress == 0)
            {
                return null;
            }
            // PEB.ProcessParameters sits at 0x20 (64-bit) or 0x10 (32-bit); CommandLine inside
            // RTL_USER_PROCESS_PARAMETERS at 0x70 or 0x40.
            nint parameters;
            NativeMethods.UNICODE_STRING commandLine;
            if (!Read(handle, pbi.PebBaseAddress + (Environment.Is64BitProcess ? 0x20 : 0x10), &parameters, (nuint)sizeof(nint))
                || parameters == 0
                || !Read(handle, parameters + (Environment.Is64BitProcess ? 0x70 : 0x40), &commandLine, (nuint)sizeof(NativeMethods.UNICODE_STRING))
                || commandLine.Buffer == 0)
            {
                return null;
            }
            char[] text = new char[commandLine.Length / 2];
            fixed (char* p = text)
            {
                return Read(handle, commandLine.Buffer, p, commandLine.Length) ? new string(p, 0, text.Length) : null;
            }
        }

        /// <summary>Lectura completa de memoria del proceso: una lectura corta cuenta como fallo.</summary>
        private static bool Read(SafeProcessHandle handle, nint address, void* buffer, nuint size) =>
            NativeMethods.ReadProcessMemory(handle, address, buffer, size, out nuint read) && read == size;
    }
}
