/*
 * Mirrors the PC/SC smart-card constants used with the platform's winscard API: how a card is left
 * on disconnect, protocol selection, context scope and share mode. SCARD_IO_REQUEST pairs a
 * protocol with a header length.
 */
namespace RFID
{
    public enum SCARD_DISPOSITION : int
    {
        SCARD_LEAVE_CARD = 0,
        SCARD_RESET_CARD = 1,
        SCARD_UNPOWER_CARD = 2,
        SCARD_EJECT_CARD = 3,
    }

    public struct SCARD_IO_REQUEST
    {
        public SCARD_PROTOCOLS dwProtocol;
        public int cbPciLength;
    }

    public enum SCARD_PROTOCOLS : int
    {
        SCARD_PROTOCOL_UNDEFINED = 0,
        SCARD_PROTOCOL_T0 = 1,
        SCARD_PROTOCOL_T1 = 2,
        SCARD_PROTOCOL_RAW = 0x10000,
    }

    public enum SCARD_SCOPE : uint
    {
        SCARD_SCOPE_USER = 0,
        SCARD_SCOPE_TERMINAL = 1,
        SCARD_SCOPE_SYSTEM = 2,
    }

    public enum SCARD_SHAREMODE : int
    {
        SCARD_SHARE_EXCLUSIVE = 1,
        SCARD_SHARE_SHARED = 2,
        SCARD_SHARE_DIRECT = 3,
    }
}
