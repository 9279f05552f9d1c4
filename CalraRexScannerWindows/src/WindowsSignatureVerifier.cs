/*
 * Checks a file's Authenticode signature with WinVerifyTrust and, when a signer can be read, gets
 * its subject and issuer names. Verify opens a verification state for the file path, maps the
 * returned HRESULT to a SignatureState, and lets SignerOf walk the provider data held in that
 * state. It then closes the state in a finally block. The order matters: SignerOf reads through
 * hWVTStateData, so it has to run before the close call releases that state.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Platform;

namespace CalraRex.Scanner.Windows
{
    /// <summary>
    /// Verificación Authenticode vía WinVerifyTrust en modo de solo observación: no
    /// descarga CRL/OCSP (WTD_REVOKE_NONE).
    /// </summary>
    public sealed unsafe class WindowsSignatureVerifier : ISignatureVerifier
    {
        // TRUST_E_* expresados como HRESULT (sin Marshal.GetLastWin32Error: la API
        // devuelve el código directamente, no por GetLastError).
        private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
        /// <summary>
        /// The remaining trust codes are sorted into Unsigned, Invalid or Error in Verify; any
        /// other 0x800B facility code falls through to Untrusted.
        /// </summary>
        private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
        private const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);
        private const int TRUST_E_BAD_DIGEST = unchecked((int)0x80096010);
        private const int TRUST_E_CERT_SIGNATURE = unchecked((int)0x80096004);
        private const int CRYPT_E_FILE_ERROR = unchecked((int)0x80092003);

        public SignatureInfo Verify(string path)
        {
            Guid action = NativeMethods.WINTRUST_ACTION_GENERIC_VERIFY_V2;

            // The path stays pinned for the whole method, so pcwszFilePath remains valid through
            // both the verify call and the close call.
            fixed (char* pPath = path)
            {
                NativeMethods.WINTRUST_FILE_INFO fileInfo = new()
                {
                    cbStruct = (uint)sizeof(NativeMethods.WINTRUST_FILE_INFO),
                    pcwszFilePath = pPath,
                };

                // fileInfo lives in this stack frame and data points to it. With
                // STATEACTION_VERIFY, WinVerifyTrust keeps its state in hWVTStateData until a
                // later call closes it.
                NativeMethods.WINTRUST_DATA data = new()
                {
                    cbStruct = (uint)sizeof(NativeMethods.WINTRUST_DATA),
                    dwUIChoice = NativeMethods.WTD_UI_NONE,
                    fdwRevocationChecks = NativeMethods.WTD_REVOKE_NONE,
                    dwUnionChoice = NativeMethods.WTD_CHOICE_FILE,
                    pFile = &fileInfo,
                    dwStateAction = NativeMethods.WTD_STATEACTION_VERIFY,
                    dwProvFlags = NativeMethods.WTD_REVOCATION_CHECK_NONE | NativeMethods.WTD_CACHE_ONLY_URL_RETRIEVAL,
                };

                int hr = NativeMethods.WinVerifyTrust(NativeMethods.INVALID_HANDLE_VALUE, &action, &data);

                try
                {
                    // In the default arm, >>> shifts without sign extension and leaves the top 16
                    // bits. For example, 0x800B0109 gives 0x800B and counts as Untrusted, while
                    // 0x80070002 gives 0x8007 and counts as Error.
                    SignatureInfo info = new()
                    {
                        State = hr switch
                        {
                            0 => SignatureState.Valid,
                            TRUST_E_NOSIGNATURE or TRUST_E_SUBJECT_FORM_UNKNOWN or TRUST_E_PROVIDER_UNKNOWN => SignatureState.Unsigned,
                            TRUST_E_BAD_DIGEST or TRUST_E_CERT_SIGNATURE => SignatureState.Invalid,
                            CRYPT_E_FILE_ERROR => SignatureState.Error,
                            _ => (hr >>> 16) == 0x800B ? SignatureState.Untrusted : SignatureState.Error,
                        },
                    };

                    // Signer names are read only for Valid and Untrusted. For every other state,
                    // Signer and Issuer keep their initial values.
                    if (info.State is SignatureState.Valid or SignatureState.Untrusted)
                    {
                        (info.Signer, info.Issuer) = SignerOf(data.hWVTStateData);
                    }

                    return info;
                }
                finally
                {
                    // Liberar el estado SIEMPRE, incluso si el código que construye
                    // el resultado lanza: el estado reside en memoria no gestionada.
                    data.dwStateAction = NativeMethods.WTD_STATEACTION_CLOSE;
                    // The close call reuses the same action and data, so WinVerifyTrust finds the
                    // state it opened. Its return value is not checked.
                    NativeMethods.WinVerifyTrust(NativeMethods.INVALID_HANDLE_VALUE, &action, &data);
                }
            }
        }

        /// <summary>
        /// Walks from the state to the provider data, then to the first signer, then to the first
        /// certificate of that signer's chain. A zero at any step, or any exception, yields (null,
        /// null), so a missing signer never makes Verify fail.
        /// </summary>
        private static (string? Signer, string? Issuer) SignerOf(nint state)
        {
            try
            {
                nint provData = NativeMethods.WTHelperProvDataFromStateData(state);
                if (provData == 0)
                {
                    return (null, null);
                }

                // Signer index 0, with no counter-signer, selects the primary signer.
                nint signer = NativeMethods.WTHelperGetProvSignerFromChain(provData, 0, false, 0);
                if (signer == 0)
                {
                    return (null, null);
                }

                // Chain index 0 is the signing certificate itself, the leaf of the chain.
                nint provCert = NativeMethods.WTHelperGetProvCertFromChain(signer, 0);
                if (provCert == 0)
                {
                    return (null, null);
                }

                // Reads the certificate context pointer that sits one pointer width into the
                // provider certificate record, after its size field and alignment padding.
                nint pCert = Marshal.ReadIntPtr(provCert, sizeof(nint));
                if (pCert == 0)
                {
                    return (null, null);
                }

                using X509Certificate2 cert = new(pCert);
                // With false, GetNameInfo returns the subject's simple name; with true, it returns
                // the issuer's.
                return (cert.GetNameInfo(X509NameType.SimpleName, false), cert.GetNameInfo(X509NameType.SimpleName, true));
            }
            catch (Exception)
            {
                return (null, null);
            }
        }
    }
}
