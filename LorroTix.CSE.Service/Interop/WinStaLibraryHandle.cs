/*
 * Loads winsta.dll and looks up WinStationBroadcastSystemMessage once, at construction. If the
 * export is absent, the delegate stays null, CanBroadcastSystemMessage reports false, and
 * BroadcastSystemMessage returns 0 with response 0 instead of calling native code.
 */
using LorroTix.Core.Interop;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace LorroTix.CSE.Service.Interop
{
    sealed class WinStaLibraryHandle : SafeLibraryHandle
    {
        /// <summary>
        /// SetLastError = true lets callers read the native error through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        delegate Int32 WinStationBroadcastSystemMessageDelegate(IntPtr hServer, [MarshalAs(UnmanagedType.Bool)] Boolean sendToAllWinstations, UInt32 sessionId, UInt32 timeOut, UInt32 dwFlags, ref Int32 dwRecipients, UInt32 uiMessage, UIntPtr wParam, IntPtr lParam, out Int32 response);

        private WinStationBroadcastSystemMessageDelegate m_winStationBroadcastSystemMessage;

        public Boolean CanBroadcastSystemMessage
        {
            get { return m_winStationBroadcastSystemMessage != null; }
        }

        /// <summary>
        /// Passed as dwFlags by the service's broadcast.
        /// </summary>
        public static readonly UInt32 BSF_FORCEIFHUNG = 0x00000020;

        public WinStaLibraryHandle()
            : base("winsta.dll")
        {
            Initialize();
        }

        public Int32 BroadcastSystemMessage(IntPtr hServer, Boolean sendToAllWinstations, UInt32 sessionId, UInt32 timeOut, UInt32 dwFlags, ref Int32 dwRecipients, UInt32 uiMessage, UIntPtr wParam, IntPtr lParam, out Int32 response)
        {
            // Calls after disposal fail rather than using a released library.
            if (IsDisposed) { throw new ObjectDisposedException(""); }

            if (m_winStationBroadcastSystemMessage != null) return m_winStationBroadcastSystemMessage(hServer, sendToAllWinstations, sessionId, timeOut, dwFlags, ref dwRecipients, uiMessage, wParam, lParam, out response);
            response = 0;
            return 0;
        }

        private void Initialize()
        {
            try
            {
                m_winStationBroadcastSystemMessage = GetFunctionDelegate<WinStationBroadcastSystemMessageDelegate>("WinStationBroadcastSystemMessage");
            }
            catch (Win32Exception ex)
            {
                // Error 127 is ERROR_PROC_NOT_FOUND, meaning the function is missing, so the
                // handle stays usable without it; any other Win32 error propagates.
                if (ex.NativeErrorCode == 127) return;
                throw;
            }
        }
    }
}
