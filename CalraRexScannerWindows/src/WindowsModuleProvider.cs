/*
 * Lists the modules loaded in another process. It opens the process with query and memory-read
 * access, gets the module handles from EnumProcessModulesEx, then turns each handle into a file
 * path, base address and image size. The enumeration is retried up to four times because the
 * module set can change between the size query and the call that fills the array. A name lookup
 * that fails is counted rather than ending the listing, and any such gap turns the result from Ok
 * into Partial.
 */
using System.Runtime.InteropServices;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Platform;

namespace CalraRex.Scanner.Windows
{
    public sealed unsafe class WindowsModuleProvider : IModuleProvider
    {
        public ModuleListResult ListModules(int pid)
        {
            using var handle = WindowsProcessProvider.Open(pid, NativeMethods.PROCESS_QUERY_INFORMATION | NativeMethods.PROCESS_VM_READ);
            if (handle is null)
            {
                // If the process can't be opened, the result is Failed with an empty list and the
                // system error code in the message.
                return new ModuleListResult(ScannerState.Failed, [], $"sin acceso al proceso (error {Marshal.GetLastPInvokeError()})");
            }

            nint[]? modules = null;
            uint needed = 0;

            // Un proceso puede cargar módulos durante la enumeración; se reintenta con
            // un búfer mayor en vez de quedarse con un listado a medio cambiar.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // The first call passes no buffer and only learns the size in bytes in needed.
                // Error 299 from this call is treated as passing, so the loop waits 50 ms and
                // tries again. Any other error ends the listing as Failed.
                if (!NativeMethods.EnumProcessModulesEx(handle, null, 0, out needed, NativeMethods.LIST_MODULES_ALL))
                {
                    int err = Marshal.GetLastPInvokeError();
                    if (err == 299)
                    {
                        Thread.Sleep(50);
                        continue;
                    }
                    return new ModuleListResult(ScannerState.Failed, [], $"EnumProcessModulesEx: error {err}");
                }

                // Slots are the needed bytes divided by the pointer size, plus 32 spare slots for
                // modules loaded before the second call. For example, 1600 bytes on 64-bit gives
                // 200 + 32 = 232 handles.
                modules = new nint[(int)(needed / (uint)sizeof(nint)) + 32];
                bool ok;
                fixed (nint* arr = modules)
                {
                    ok = NativeMethods.EnumProcessModulesEx(handle, arr, (uint)(modules.Length * sizeof(nint)),
                        out needed, NativeMethods.LIST_MODULES_ALL);
                }

                // The array is kept only if the second call succeeds and reports a size that fits.
                // If more modules appeared than the spare slots hold, the array is dropped and the
                // loop starts over after 50 ms.
                if (ok && needed <= (uint)(modules.Length * sizeof(nint)))
                {
                    break;
                }
                modules = null;
                Thread.Sleep(50);
            }

            // Null here means all four attempts either hit error 299 or overflowed the array.
            if (modules is null)
            {
                return new ModuleListResult(ScannerState.Failed, [], "la lista de módulos cambiaba sin parar");
            }

            // needed comes from the accepted call, so count covers only the filled entries and not
            // the spare slots.
            int count = (int)(needed / (uint)sizeof(nint));
            List<RawModule> result = new(count);
            // One 32768-character buffer is pinned once and reused for every name. len is the
            // number of characters copied, so each string takes exactly that slice.
            char[] name = new char[32768];
            int unnamed = 0;

            fixed (char* pName = name)
            {
                for (int i = 0; i < count; i++)
                {
                    uint len = NativeMethods.GetModuleFileNameExW(handle, modules[i], pName, (uint)name.Length);
                    if (len == 0)
                    {
                        // Módulo descargado entre la enumeración y la consulta.
                        unnamed++;
                        continue;
                    }

                    NativeMethods.GetModuleInformation(handle, modules[i], out var info, (uint)sizeof(NativeMethods.MODULEINFO));
                    result.Add(new RawModule(new string(pName, 0, (int)len), (ulong)info.lpBaseOfDll, info.SizeOfImage));
                }
            }

            // Modules counted in unnamed are left out of the list, so Partial means some loaded
            // modules are missing from the result.
            return new ModuleListResult(unnamed == 0 ? ScannerState.Ok : ScannerState.Partial, result,
                unnamed == 0 ? null : $"{unnamed} módulos sin nombre (descargados durante la lectura)");
        }
    }
}
