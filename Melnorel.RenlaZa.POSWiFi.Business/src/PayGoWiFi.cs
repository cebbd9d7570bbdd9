/*
 * Declares the native entry points of PG_WiFi.dll that the checkout uses to drive its payment
 * terminals. Every binding uses the cdecl convention and ANSI strings, so managed strings are
 * converted to single-byte text on the way in. All calls but PGW_End report their outcome through
 * a ref Int16 piRet, never through a return value, so the caller must read it after each call.
 * Terminals are addressed by a ushort index, and any text coming back lands in byte arrays the
 * caller allocates and decodes.
 */
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    /// <summary>
    /// Internal and static, so only code in this assembly calls these bindings directly, and it
    /// holds no state of its own.
    /// </summary>
    internal static class PayGoWiFi
    {
        // -----------------------------
        //  FUNÇÕES CONTROLE TERMINAL
        // -----------------------------
        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_Init(
            string pszAutomCmpny,
            string pszAutomVersion,
            string pszDataFolder,
            ushort uiTCP_BasePort,
            ushort uiTerminals,
            ref Int16 piRet
        );

        /// <summary>
        /// pszMsg is converted to the system ANSI code page before the native side sees it.
        /// </summary>
        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_Display(
            ushort uiTerminalIdx,
            string pszMsg,
            ref Int16 piRet
        );

        /// <summary>
        /// Takes no terminal index and has no piRet, so it cannot report a failure to the caller.
        /// </summary>
        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_End();

        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_StartMenu(
            ushort uiTerminalIdx,
            ref Int16 piRet
        );

        /// <summary>
        /// Options are sent one per call, each as ANSI text for the given terminal.
        /// </summary>
        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_AddMenuOption(
            ushort uiTerminalIdx,
            string pszOption,
            ref Int16 piRet
        );

        /// <summary>
        /// The chosen option comes back through puiSelection, which the native side writes, so it
        /// is only meaningful after piRet has been checked.
        /// </summary>
        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_ExecMenu(
            ushort uiTerminalIdx,
            [MarshalAs(UnmanagedType.LPStr)]
            string pszPrompt,
            ushort uiTimeOutSec,
            ref ushort puiSelection,
            ref Int16 piRet
        );

        /// <summary>
        /// The pressed key comes back in piKey, kept apart from the call status in piRet.
        /// </summary>
        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_WaitKey(
            ushort uiTerminalIdx,
            ushort uiTimeOutSec,
            ref Int16 piKey,
            ref Int16 piRet
        );

        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_ClearKey(
           ushort uiTerminalIdx,
           ref Int16 piRet
       );

        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_Disconnect(
            ushort uiTerminalIdx,
            ref Int16 piRet
        );

        /// <summary>
        /// pszModel and pszMAC go out as raw pointers to caller-allocated arrays with no length
        /// argument, so the caller alone decides their size, while piStatus receives the terminal
        /// state as an Int16.
        /// </summary>
        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_CheckStatus(
            ushort uiTerminalIdx,
            ref Int16 piStatus,
            [MarshalAs(UnmanagedType.LPArray)]
            byte[] pszModel,
            [MarshalAs(UnmanagedType.LPArray)]
            byte[] pszMAC,
            ref Int16 piRet
        );

        // ------------------------
        //  FUNÇÕES CAPTURA DADOS
        // ------------------------
        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_GetData(
            ushort uiTerminalIdx,
            string pszPrompt,
            string pszFormat,
            ushort uiLenMin,
            ushort uiLenMax,
            bool fFromLeft,
            bool fAlpha,
            bool fMask,
            ushort uiTimeOutSec,
            [MarshalAs(UnmanagedType.LPArray)]
            byte[] pszData,
            ref Int16 piRet
        );

        // ------------------
        //  FUNÇÕES EFT
        // ------------------
        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_EFT_Start(
            ushort uiTerminalIdx,
            Int16 iOper,
            ref Int16 piRet
        );

        /// <summary>
        /// Each call sends one parameter, named by an Int16 code, with its value as ANSI text.
        /// </summary>
        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_EFT_AddParam(
            ushort uiTerminalIdx,
            Int16 iParam,
            string pszValue,
            ref Int16 piRet
        );

        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_EFT_Exec(
            ushort uiTerminalIdx,
            ref Int16 piRet
        );

        /// <summary>
        /// uiBufLen tells the native side how large pszValue is, so it should match the length of
        /// the array passed.
        /// </summary>
        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_EFT_GetInfo(
            ushort uiTerminalIdx,
            Int16 iInfo,
            ushort uiBufLen,
            [MarshalAs(UnmanagedType.LPArray)]
            byte[] pszValue,
            ref Int16 piRet
        );

        /// <summary>
        /// iResult is a plain Int16 code handed straight to the native side.
        /// </summary>
        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_EFT_Confirm(
            ushort uiTerminalIdx,
            Int16 iResult,
            ref Int16 piRet
        );

        // --------------------
        //  FUNÇÕES DE SAÍDA
        // ---------------------
        [DllImport("PG_WiFi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PGW_Beep(
            ushort uiTerminalIdx,
            Int16 iType,
            ref Int16 piRet
        );

    }
}
