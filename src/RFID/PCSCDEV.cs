/*
 * Connects to a card in a named PC/SC reader through winscard. iniCPUCard opens a context on its
 * first call and reuses it afterwards, then connects to the card in shared mode. closePcsc_card
 * drops only the card handle, and closePcsc_dev drops the card and then the context. Both handles
 * live in fields, where IntPtr.Zero means none, so the close methods can be called again without
 * effect.
 */
using System;
using System.Runtime.InteropServices;

namespace RFID
{
    /// <summary>
    /// 通过 PC/SC (winscard.dll; 非 Windows 上由 RFID.dll.config 映射到 pcsclite) 连接读卡器中的卡。
    /// Handles and the active protocol are pointer-sized: pcsclite declares them as long.
    /// </summary>
    public class PCSCDEV
    {
        [DllImport("winscard.dll")]
        private static extern int SCardEstablishContext(SCARD_SCOPE dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll")]
        private static extern int SCardReleaseContext(IntPtr hContext);

        [DllImport("winscard.dll")]
        private static extern int SCardConnect(IntPtr hContext, string szReader, SCARD_SHAREMODE dwShareMode,
            SCARD_PROTOCOLS dwPreferredProtocols, out IntPtr phCard, out IntPtr pdwActiveProtocol);

        [DllImport("winscard.dll")]
        private static extern int SCardDisconnect(IntPtr hCard, SCARD_DISPOSITION dwDisposition);

        private IntPtr hContext = IntPtr.Zero;
        private IntPtr hCard = IntPtr.Zero;

        /// <summary>
        /// 连接读卡器 reader 中的卡; 成功返回 0, 否则返回 PC/SC 错误码
        /// </summary>
        public int iniCPUCard(string reader)
        {
            int ret;
            // The context outlives a card, so reconnecting after closePcsc_card skips this step.
            if (hContext == IntPtr.Zero)
            {
                ret = SCardEstablishContext(SCARD_SCOPE.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);
                if (ret != 0)
                {
                    // Reset so that the next call retries and closePcsc_dev does not release a
                    // context that was never opened.
                    hContext = IntPtr.Zero;
                    return ret;
                }
            }
            IntPtr activeProtocol;
            // Shared mode leaves the reader usable by other applications; either T=0 or T=1 is
            // accepted, and the protocol chosen is not kept.
            ret = SCardConnect(hContext, reader, SCARD_SHAREMODE.SCARD_SHARE_SHARED,
                SCARD_PROTOCOLS.SCARD_PROTOCOL_T0 | SCARD_PROTOCOLS.SCARD_PROTOCOL_T1, out hCard, out activeProtocol);
            if (ret != 0)
                hCard = IntPtr.Zero;
            return ret;
        }

        public void closePcsc_card()
        {
            if (hCard != IntPtr.Zero)
            {
                SCardDisconnect(hCard, SCARD_DISPOSITION.SCARD_LEAVE_CARD);
                hCard = IntPtr.Zero;
            }
        }

        public void closePcsc_dev()
        {
            closePcsc_card();
            if (hContext != IntPtr.Zero)
            {
                SCardReleaseContext(hContext);
                hContext = IntPtr.Zero;
            }
        }
    }
}
