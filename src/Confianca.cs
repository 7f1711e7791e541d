using System;
using System.Runtime.InteropServices;

namespace CallaRo.ArrancadorInstalador
{
    // Verificação da assinatura digital de um ficheiro transferido, feita pelo
    // serviço do Windows (WinVerifyTrust).
    internal static class Confianca
    {
        /// <summary>
        /// Action identifier passed to WinVerifyTrust for the generic verify policy, which checks
        /// the file's Authenticode signature and its chain to a trusted root.
        /// </summary>
        static readonly Guid AcaoGenerica = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        sealed class WinTrustFileInfo
        {
            /// <summary>
            /// WinVerifyTrust uses cbStruct to tell which layout version it was given. The field
            /// order below must stay exactly as the native structure expects.
            /// </summary>
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        sealed class WinTrustData
        {
            /// <summary>
            /// Same rule as cbStruct above: the size and the sequential field order must match the
            /// native WINTRUST_DATA layout.
            /// </summary>
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr pPolicyCallbackData = IntPtr.Zero;
            public IntPtr pSIPClientData = IntPtr.Zero;
            public uint dwUIChoice = 2; // WTD_UI_NONE: nunca abre avisos do Windows
            /// <summary>
            /// Revocation is checked on the whole chain (1), so a certificate that has been
            /// revoked but not expired is rejected.
            /// </summary>
            public uint fdwRevocationChecks = 1; // WTD_REVOKE_WHOLECHAIN
            public uint dwUnionChoice = 1; // WTD_CHOICE_FILE
            public IntPtr pFile = IntPtr.Zero;
            /// <summary>
            /// dwStateAction 0 means no state handle is kept between calls, so there is nothing to
            /// close afterwards.
            /// </summary>
            public uint dwStateAction = 0;
            public IntPtr hWVTStateData = IntPtr.Zero;
            public IntPtr pwszURLReference = IntPtr.Zero;
            public uint dwProvFlags = 0;
            public uint dwUIContext = 0;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, [In] WinTrustData pWVTData);

        // Devolve 0 quando o ficheiro tem uma assinatura digital válida e fiável.
        public static int Verificar(string ficheiro)
        {
            WinTrustFileInfo info = new WinTrustFileInfo { pcwszFilePath = ficheiro };
            IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                // The last argument is false because the block is freshly allocated and holds no
                // earlier structure whose fields would need freeing.
                Marshal.StructureToPtr(info, infoPtr, false);
                WinTrustData data = new WinTrustData { pFile = infoPtr };
                // No window handle is passed, and the UI choice is "none", so a bad signature only
                // shows up as a nonzero return code. Callers must treat any value other than 0 as
                // a rejection, not just specific error codes.
                return WinVerifyTrust(IntPtr.Zero, AcaoGenerica, data);
            }
            finally
            {
                // DestroyStructure frees the unmanaged copy of the path string that StructureToPtr
                // allocated. FreeHGlobal then releases the block itself; without both, every call
                // leaks memory.
                Marshal.DestroyStructure(infoPtr, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(infoPtr);
            }
        }
    }
}
