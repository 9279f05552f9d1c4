/*
 * Declares the Win32 functions, constants and structs the Windows services use to list processes
 * and threads, read process memory and modules, and check Authenticode signatures. The structs are
 * sequential and blittable, which is why fixed buffers and raw pointers appear. Their sizes and
 * offsets must match the SDK layouts for the current bitness. Handles from OpenProcess come back
 * as SafeProcessHandle, and those from toolhelp and OpenThread as SafeKernelHandle, so disposing
 * them calls CloseHandle. Toolhelp needs dwSize set, then a First call and Next calls until false.
 * WinVerifyTrust needs a verify call and a later close call on the same data, with the WTHelper
 * reads in between.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CalraRex.Scanner.Windows
{
    /// <summary>
    /// Declaraciones Win32 (kernel32, psapi, ntdll, wintrust, shell32, ole32) que usan los servicios
    /// de Windows, tal como las define el SDK.
    /// </summary>
    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// PROCESS_VM_READ is needed for ReadProcessMemory. PROCESS_QUERY_LIMITED_INFORMATION can
        /// be granted for processes that refuse PROCESS_QUERY_INFORMATION, such as elevated or
        /// protected ones.
        /// </summary>
        internal const uint PROCESS_VM_READ = 0x0010;
        internal const uint PROCESS_QUERY_INFORMATION = 0x0400;
        internal const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        internal const uint THREAD_QUERY_INFORMATION = 0x0040;
        /// <summary>
        /// With TH32CS_SNAPTHREAD, the snapshot holds the threads of every process and the process
        /// ID argument is ignored. Threads must be filtered by th32OwnerProcessID.
        /// </summary>
        internal const uint TH32CS_SNAPPROCESS = 0x00000002;
        internal const uint TH32CS_SNAPTHREAD = 0x00000004;
        /// <summary>
        /// LIST_MODULES_ALL is the 32-bit flag (1) ORed with the 64-bit flag (2), so a WOW64
        /// process lists both kinds of modules.
        /// </summary>
        internal const uint LIST_MODULES_ALL = 0x03;

        /// <summary>THREADINFOCLASS.ThreadQuerySetWin32StartAddress.</summary>
        internal const int ThreadQuerySetWin32StartAddress = 9;
        /// <summary>PROCESSINFOCLASS.ProcessBasicInformation.</summary>
        internal const int ProcessBasicInformation = 0;
        /// <summary>PROCESSINFOCLASS.ProcessCommandLineInformation (Windows 8.1 y posteriores).</summary>
        internal const int ProcessCommandLineInformation = 60;

        /// <summary>
        /// WTD_UI_NONE stops WinVerifyTrust from showing any dialog. WTD_REVOKE_NONE goes in
        /// fdwRevocationChecks, while the two flags from 0x10 upward go in dwProvFlags. Together
        /// they skip revocation and allow only cached URL retrieval, so no network fetch is made.
        /// </summary>
        internal const uint WTD_UI_NONE = 2;
        internal const uint WTD_REVOKE_NONE = 0;
        internal const uint WTD_CHOICE_FILE = 1;
        internal const uint WTD_STATEACTION_VERIFY = 1;
        internal const uint WTD_STATEACTION_CLOSE = 2;
        internal const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;
        internal const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;

        /// <summary>
        /// CreateToolhelp32Snapshot returns this value on failure.
        /// SafeHandleZeroOrMinusOneIsInvalid already treats it as invalid.
        /// </summary>
        internal static readonly nint INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// The action GUID selects the Authenticode policy passed to WinVerifyTrust.
        /// </summary>
        internal static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// Passed to SHGetKnownFolderPath to locate the user's Downloads folder.
        /// </summary>
        internal static readonly Guid FOLDERID_Downloads = new("374DE290-123F-4565-9164-39C4925E467B");

        /// <summary>Handle de kernel que se cierra con CloseHandle; NULL e INVALID_HANDLE_VALUE son inválidos.</summary>
        internal sealed class SafeKernelHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// true marks the handle as owned, so ReleaseHandle runs once when the handle is
            /// disposed or finalized.
            /// </summary>
            public SafeKernelHandle() : base(true) { }

            /// <summary>
            /// A false result from CloseHandle is reported to the runtime as a failed release.
            /// </summary>
            protected override bool ReleaseHandle() => CloseHandle(handle);
        }

        /// <summary>
        /// dwSize must be set to the struct's size before Process32FirstW, or the call fails.
        /// th32DefaultHeapID is pointer-sized, so the total size differs between 32-bit and 64-bit
        /// builds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct PROCESSENTRY32W
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public nuint th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            /// <summary>
            /// Holds MAX_PATH (260) UTF-16 characters with a null terminator. It is the
            /// executable's file name only, without its folder.
            /// </summary>
            public fixed char szExeFile[260];
        }

        /// <summary>
        /// As with the process entry, dwSize must be set before Thread32First.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct THREADENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ThreadID;
            public uint th32OwnerProcessID;
            public int tpBasePri;
            public int tpDeltaPri;
            public uint dwFlags;
        }

        /// <summary>
        /// PartitionId (WORD, only on 64-bit) is left out: it sits in the padding before
        /// RegionSize, so the offsets match on both bitnesses.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct MEMORY_BASIC_INFORMATION
        {
            public nint BaseAddress;
            public nint AllocationBase;
            public uint AllocationProtect;
            public nuint RegionSize;
            public uint State;
            public uint Protect;
            public uint Type;
        }

        /// <summary>
        /// lpBaseOfDll and SizeOfImage give the module's address range. A module at 0x10000 of size
        /// 0x5000 covers 0x10000 up to, but not including, 0x15000.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct MODULEINFO
        {
            public nint lpBaseOfDll;
            public uint SizeOfImage;
            public nint EntryPoint;
        }

        /// <summary>
        /// PebBaseAddress is an address inside the target process. It can only be followed with
        /// ReadProcessMemory, never dereferenced here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct PROCESS_BASIC_INFORMATION
        {
            public int ExitStatus;
            public nint PebBaseAddress;
            public nuint AffinityMask;
            public int BasePriority;
            public nuint UniqueProcessId;
            public nuint InheritedFromUniqueProcessId;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct UNICODE_STRING
        {
            /// <summary>Length and MaximumLength are in bytes, not characters.</summary>
            public ushort Length;
            public ushort MaximumLength;
            /// <summary>
            /// Buffer is not null-terminated. Exactly Length / 2 characters are valid: Length 20
            /// means 10 characters.
            /// </summary>
            public nint Buffer;
        }

        /// <summary>
        /// cbStruct must hold the struct's size. hFile 0 lets WinVerifyTrust open the path itself.
        /// A null pgKnownSubject lets it work out the subject type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public char* pcwszFilePath;
            public nint hFile;
            public Guid* pgKnownSubject;
        }

        /// <summary>
        /// cbStruct must hold the struct's size. After a verify action, hWVTStateData holds state
        /// that stays allocated until the same struct is passed again with WTD_STATEACTION_CLOSE.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct WINTRUST_DATA
        {
            public uint cbStruct;
            public nint pPolicyCallbackData;
            public nint pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            /// <summary>Union member for WTD_CHOICE_FILE, the only choice used here.</summary>
            public WINTRUST_FILE_INFO* pFile;
            public uint dwStateAction;
            public nint hWVTStateData;
            public char* pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public nint pSignatureSettings;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(nint hObject);

        /// <summary>
        /// On failure the returned handle is invalid, and the reason is in the last Win32 error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern SafeProcessHandle OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE on failure, which the SafeKernelHandle reports through
        /// IsInvalid.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern SafeKernelHandle CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool Process32FirstW(SafeKernelHandle hSnapshot, PROCESSENTRY32W* lppe);

        /// <summary>
        /// Returns false when the entries run out, as well as on error. Walking stops at the first
        /// false.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool Process32NextW(SafeKernelHandle hSnapshot, PROCESSENTRY32W* lppe);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool Thread32First(SafeKernelHandle hSnapshot, THREADENTRY32* lpte);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool Thread32Next(SafeKernelHandle hSnapshot, THREADENTRY32* lpte);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern SafeKernelHandle OpenThread(uint dwDesiredAccess, bool bInheritHandle, uint dwThreadId);

        /// <summary>
        /// Returns the number of bytes written, or 0 when the address lies beyond the process's
        /// user space or the call fails. The next region starts at BaseAddress + RegionSize.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern nuint VirtualQueryEx(SafeProcessHandle hProcess, nint lpAddress, out MEMORY_BASIC_INFORMATION lpBuffer, nuint dwLength);

        /// <summary>
        /// true means a 32-bit process on 64-bit Windows. false covers both a 64-bit process and
        /// any process on 32-bit Windows, so telling bitness apart also needs the OS bitness.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool IsWow64Process(SafeProcessHandle hProcess, out bool Wow64Process);

        /// <summary>
        /// lpdwSize is in characters. On input it holds the buffer size, and on output the count
        /// written without the terminator.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool QueryFullProcessImageNameW(SafeProcessHandle hProcess, uint dwFlags, char* lpExeName, ref uint lpdwSize);

        /// <summary>
        /// lpNumberOfBytesRead can be less than nSize when the read stops at an inaccessible page.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadProcessMemory(SafeProcessHandle hProcess, nint lpBaseAddress, void* lpBuffer, nuint nSize, out nuint lpNumberOfBytesRead);

        /// <summary>
        /// cb and lpcbNeeded are in bytes. When lpcbNeeded is greater than cb the list was cut
        /// short and needs a larger buffer. The module count is lpcbNeeded divided by the handle
        /// size: 80 bytes means 10 modules on 64-bit.
        /// </summary>
        [DllImport("psapi.dll", SetLastError = true)]
        internal static extern bool EnumProcessModulesEx(SafeProcessHandle hProcess, nint* lphModule, uint cb, out uint lpcbNeeded, uint dwFilterFlag);

        /// <summary>
        /// Returns the characters copied, or 0 on failure. A name longer than nSize is cut off.
        /// </summary>
        [DllImport("psapi.dll", SetLastError = true)]
        internal static extern uint GetModuleFileNameExW(SafeProcessHandle hProcess, nint hModule, char* lpFilename, uint nSize);

        [DllImport("psapi.dll", SetLastError = true)]
        internal static extern bool GetModuleInformation(SafeProcessHandle hProcess, nint hModule, out MODULEINFO lpmodinfo, uint cb);

        /// <summary>Returns an NTSTATUS: 0 on success.</summary>
        [DllImport("ntdll.dll")]
        internal static extern int NtQueryInformationThread(SafeKernelHandle ThreadHandle, int ThreadInformationClass, out nint ThreadInformation, uint ThreadInformationLength, nint ReturnLength);

        /// <summary>Returns an NTSTATUS: 0 on success.</summary>
        [DllImport("ntdll.dll")]
        internal static extern int NtQueryInformationProcess(SafeProcessHandle ProcessHandle, int ProcessInformationClass, void* ProcessInformation, uint ProcessInformationLength, out uint ReturnLength);

        /// <summary>Returns the trust result as an HRESULT, not through GetLastError.</summary>
        [DllImport("wintrust.dll")]
        internal static extern int WinVerifyTrust(nint hwnd, Guid* pgActionID, WINTRUST_DATA* pWVTData);

        /// <summary>
        /// The provider data is only valid between the verify call and the close call on the same
        /// state.
        /// </summary>
        [DllImport("wintrust.dll")]
        internal static extern nint WTHelperProvDataFromStateData(nint hStateData);

        /// <summary>
        /// idxSigner 0 is the primary signer. fCounterSigner false ignores the counter-signer
        /// index.
        /// </summary>
        [DllImport("wintrust.dll")]
        internal static extern nint WTHelperGetProvSignerFromChain(nint pProvData, uint idxSigner, bool fCounterSigner, uint idxCounterSigner);

        /// <summary>
        /// Index 0 is the signer's own certificate, and higher indexes move up the chain toward the
        /// root.
        /// </summary>
        [DllImport("wintrust.dll")]
        internal static extern nint WTHelperGetProvCertFromChain(nint pSgnr, uint idxCert);

        /// <summary>Returns an HRESULT; the path is freed by the caller with CoTaskMemFree.</summary>
        [DllImport("shell32.dll")]
        internal static extern int SHGetKnownFolderPath(in Guid rfid, uint dwFlags, nint hToken, out nint ppszPath);

        /// <summary>
        /// Frees the path that SHGetKnownFolderPath allocates. A zero pointer is ignored.
        /// </summary>
        [DllImport("ole32.dll")]
        internal static extern void CoTaskMemFree(nint pv);
    }
}
