using System;
using System.IO.Ports;
using System.Threading;
using NFC_Demo_lib;

// The library's example: asks the reader module on a serial port for its version and the card's
// UID, and opens the card in a PC/SC reader when one is named.
// Usage: Example <serial port> [PC/SC reader]
class Program
{
    static int Main(string[] args)
    {
        var api = new Api();
        int ret = api.openPort(args[0], 115200, 8, Parity.None, StopBits.One);
        if (ret != 0)
        {
            Console.WriteLine("openPort {0}: {1}", args[0], ret);
            return 1;
        }
        var reader = new Thread(api.backend_upload_data_handle) { IsBackground = true };
        api.start_backend_read_thread(reader, Console.Write);

        var data = new byte[16];
        int len;
        ret = api.GetVersion(0, data, out len, Console.Write);
        Console.WriteLine("GetVersion: {0} {1}", ret, BitConverter.ToString(data, 0, len));
        ret = api.get_card_uid(0, 0, 0, data, out len, Console.Write);
        Console.WriteLine("get_card_uid: {0} {1}", ret, BitConverter.ToString(data, 0, len));

        if (args.Length > 1)
        {
            ret = api.openCard(args[1]);
            Console.WriteLine("openCard {0}: 0x{1:X}", args[1], ret);
            api.closeCard();
            api.closePcsc();
        }
        api.stop_backend_read_thread(reader);
        api.closePort();
        return 0;
    }
}
