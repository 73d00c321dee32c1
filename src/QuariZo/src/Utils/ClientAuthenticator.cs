/*
 * Decides whether the process at the other end of a connection may use the service. It opens the
 * process by id, resolves its executable path, checks the file's Authenticode chain through
 * WinVerifyTrust with revocation checking, and then compares the signing certificate's thumbprint
 * and subject with the expected values. Configure writes plain static fields that Verify reads
 * with no locking, so every Verify call uses whatever settings were last stored. Every failure,
 * including an unexpected exception, comes back as Rejected with a reason string instead of
 * throwing. If Configure is never called, enforcement stays on with no expected signer, so a
 * client that passes the trust check is still rejected.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace QuariZo.src.Utils
{
    [SupportedOSPlatform("windows")]
    public static class ClientAuthenticator
        {
            /// <summary>
            /// Two-way outcome returned next to a human-readable reason; callers test only for
            /// Allowed.
            /// </summary>
            public enum AuthResult
            {
                Allowed,
                Rejected
            }

            // Expected signer of the client executables, set via Configure.
            private static string _expectedThumbprint;       // normalized, upper, no separators
            /// <summary>
            /// Null means no subject constraint; otherwise it is matched as a case-insensitive
            /// substring of the certificate's Subject.
            /// </summary>
            private static string _expectedSubjectContains;
            /// <summary>
            /// Starts true, so verification runs even before Configure is called.
            /// </summary>
            private static bool _enforce = true;

            /// <summary>
            /// The thumbprint is normalized and the subject text is kept exactly as given; enforce
            /// false makes Verify allow every caller.
            /// </summary>
            public static void Configure(string expectedThumbprint, string expectedSubjectContains, bool enforce)
            {
                _expectedThumbprint = Normalize(expectedThumbprint);
                _expectedSubjectContains = expectedSubjectContains;
                _enforce = enforce;
            }

            /// <summary>
            /// Strips spaces and colons and upper-cases, e.g. "ab cd:ef" becomes "ABCDEF"; null or
            /// whitespace-only input gives null, which means "not configured".
            /// </summary>
            private static string Normalize(string tp)
            {
                return string.IsNullOrWhiteSpace(tp) ? null
                    : tp.Replace(" ", "").Replace(":", "").ToUpperInvariant();
            }

            /// <summary>
            /// Returning SafeProcessHandle lets the handle be closed by Dispose in Verify's finally
            /// block.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint pid);

            /// <summary>
            /// size is in/out: on input it is the buffer capacity in characters, on success it
            /// holds the length written.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool QueryFullProcessImageName(
                SafeProcessHandle hProcess, int flags, System.Text.StringBuilder lpExeName, ref int size);

            /// <summary>
            /// Limited query access is enough to read the image name without asking for broader
            /// rights on the client process.
            /// </summary>
            private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;

            /// <summary>
            /// Returns whether to ALLOW the client. Reject on any problem (fail closed).
            /// </summary>
            public static (AuthResult result, string reason) Verify(uint clientProcessId)
                {
                    // Checked first, so no process or file work happens while enforcement is off.
                    if (!_enforce)
                        return (AuthResult.Allowed, "enforcement disabled");

                    // Declared outside the try so the finally block can dispose it on every return
                    // path.
                    SafeProcessHandle handle = null;
                    try
                    {
                        // Get a process handle for the connecting client
                        handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, clientProcessId);
                        // SetLastError on the import makes GetLastWin32Error report the
                        // OpenProcess failure here, e.g. for an exited process or a denied open.
                        if (handle.IsInvalid)
                            return (AuthResult.Rejected, $"OpenProcess failed (pid={clientProcessId}, err={Marshal.GetLastWin32Error()})");

                        // Resolve full image path
                        string imagePath = QueryImagePath(handle);
                        // An unresolved path or a file that no longer exists on disk is rejected
                        // before any signature work.
                        if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                            return (AuthResult.Rejected, $"could not resolve image path (pid={clientProcessId})");

                        // Authenticode trust chain (also catches tampering of the file)
                        if (!IsAuthenticodeTrusted(imagePath))
                            return (AuthResult.Rejected, $"image not Authenticode-trusted: {imagePath}");

                        // Expected signer (if configured)
                        if (!SignerMatchesExpected(imagePath, out string signerInfo))
                            return (AuthResult.Rejected, $"signer mismatch ({signerInfo}) for {imagePath}");

                        // Reached only after the trust chain and signer checks have both passed.
                        return (AuthResult.Allowed, $"verified {imagePath}");
                    }
                    catch (Exception ex)
                    {
                        // Fail CLOSED: any unexpected error => reject.
                        return (AuthResult.Rejected, $"verification error: {ex.Message}");
                    }
                    finally
                    {
                        // Null-conditional because OpenProcess may throw before the handle is
                        // assigned.
                        handle?.Dispose();
                    }
                }

                /// <summary>
                /// Reads the certificate embedded in the file's signature; an unsigned file makes
                /// CreateFromSignedFile throw, which lands in the catch and returns false with the
                /// exception message as signerInfo.
                /// </summary>
                private static bool SignerMatchesExpected(string imagePath, out string signerInfo)
                {
                    signerInfo = "";
                    try
                    {
                        // Wrapped in X509Certificate2 to get Thumbprint, and disposed at the end
                        // of the try.
                        using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(imagePath));
                        // Thumbprint is already a separator-free hex string; upper-casing matches
                        // the format Normalize stores.
                        string thumb = cert.Thumbprint?.Replace(" ", "").ToUpperInvariant() ?? "";
                        string subject = cert.Subject ?? "";
                        // Filled before the comparisons so a mismatch reason always shows the
                        // actual signer.
                        signerInfo = $"thumb={thumb}, subject={subject}";

                        // A null expected value leaves that criterion unconstrained; e.g. with
                        // only a thumbprint configured, subjOk is true and the result depends only
                        // on the thumbprint.
                        bool thumbOk = _expectedThumbprint == null ||
                                       string.Equals(thumb, _expectedThumbprint, StringComparison.OrdinalIgnoreCase);
                        bool subjOk = _expectedSubjectContains == null ||
                                      subject.Contains(_expectedSubjectContains, StringComparison.OrdinalIgnoreCase);

                        // If neither is configured, refuse to run (misconfiguration should
                        // not silently allow anything).
                        if (_expectedThumbprint == null && _expectedSubjectContains == null)
                            return false;

                        // Both configured criteria must hold; one match does not compensate for
                        // the other failing.
                        return thumbOk && subjOk;
                    }
                    catch (Exception ex)
                    {
                        // The exception message becomes the reason Verify reports.
                        signerInfo = ex.Message;
                        return false;
                    }
                }

                // ---------------- Authenticode via WinVerifyTrust (P/Invoke) ----------------

                private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
                // WINTRUST_ACTION_GENERIC_VERIFY_V2
                private static Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
                    new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

                /// <summary>
                /// Returns 0 when the file's signature verifies and chains to a trusted root; any
                /// other value is a failure code.
                /// </summary>
                [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
                private static extern int WinVerifyTrust(
                    IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

                /// <summary>
                /// Sequential layout with fields in this exact order is what lets the struct be
                /// passed by reference to the native call; reordering or removing a field breaks
                /// the marshaling.
                /// </summary>
                [StructLayout(LayoutKind.Sequential)]
                private struct WINTRUST_DATA
                {
                    /// <summary>
                    /// Set to the marshaled size of the struct in IsAuthenticodeTrusted.
                    /// </summary>
                    public uint cbStruct;
                    public IntPtr pPolicyCallbackData;
                    public IntPtr pSIPClientData;
                    public uint dwUIChoice;
                    public uint fdwRevocationChecks;
                    public uint dwUnionChoice;
                    public IntPtr pFile;               // -> WINTRUST_FILE_INFO*
                    public uint dwStateAction;
                    public IntPtr hWVTStateData;
                    public IntPtr pwszURLReference;
                    public uint dwProvFlags;
                    public uint dwUIContext;
                    public IntPtr pSignatureSettings;
                }

                /// <summary>
                /// Unicode charset with LPWStr marshals the path as a UTF-16 pointer inside the
                /// unmanaged copy.
                /// </summary>
                [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
                private struct WINTRUST_FILE_INFO
                {
                    public uint cbStruct;
                    [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
                    public IntPtr hFile;
                    public IntPtr pgKnownSubject;
                }

                /// <summary>
                /// Returns true only when WinVerifyTrust reports success for the file at filePath;
                /// the struct buffer is freed on every path.
                /// </summary>
                private static bool IsAuthenticodeTrusted(string filePath)
                {
                    var fileInfo = new WINTRUST_FILE_INFO
                    {
                        cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                        pcwszFilePath = filePath,
                        hFile = IntPtr.Zero,
                        pgKnownSubject = IntPtr.Zero,
                    };

                    // The file info is handed over as a raw pointer through pFile, so it needs its
                    // own unmanaged buffer.
                    IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
                    try
                    {
                        // false because the new buffer holds no earlier structure whose path
                        // string would need freeing.
                        Marshal.StructureToPtr(fileInfo, pFileInfo, false);

                        // Verification runs with no UI, revocation checked across the whole chain,
                        // and the target given as a file.
                        var trustData = new WINTRUST_DATA
                        {
                            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                            pPolicyCallbackData = IntPtr.Zero,
                            pSIPClientData = IntPtr.Zero,
                            dwUIChoice = 2,            // WTD_UI_NONE
                            fdwRevocationChecks = 1,   // WTD_REVOKE_WHOLECHAIN
                            dwUnionChoice = 1,         // WTD_CHOICE_FILE
                            pFile = pFileInfo,
                            dwStateAction = 1,         // WTD_STATEACTION_VERIFY
                            hWVTStateData = IntPtr.Zero,
                            pwszURLReference = IntPtr.Zero,
                            dwProvFlags = 0x00000040 | 0x00000100, // REVOCATION_CHECK_CHAIN | SAFER_FLAG
                            dwUIContext = 0,
                            pSignatureSettings = IntPtr.Zero,
                        };

                        // Local copy because the GUID is passed by ref and the static field must
                        // stay unchanged.
                        Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                        // hr keeps this call's result; the close call below does not overwrite it.
                        int hr = WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, ref trustData);

                        // Release the trust data state (per WinVerifyTrust contract)
                        trustData.dwStateAction = 2; // WTD_STATEACTION_CLOSE
                        // Its return value is ignored; only the verify result decides trust.
                        WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, ref trustData);

                        return hr == 0; // ERROR_SUCCESS
                    }
                    finally
                    {
                        // Frees the path's unmanaged copy before the buffer that points to it.
                        Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFileInfo);
                        // Runs after DestroyStructure, so the pointer is still valid while the
                        // path string is freed.
                        Marshal.FreeHGlobal(pFileInfo);
                    }
                }

                /// <summary>
                /// Uses a 1024-character buffer; a longer path makes the call fail, so null comes
                /// back and Verify rejects the client.
                /// </summary>
                private static string QueryImagePath(SafeProcessHandle handle)
                {
                    var sb = new System.Text.StringBuilder(1024);
                    int size = sb.Capacity;
                    if (QueryFullProcessImageName(handle, 0, sb, ref size))
                        return sb.ToString(0, size);
                    return null;
                }
            }
}
