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

        int len;
        api.GetVersion(0, new byte[16], out len, Console.Write);
        PrintReply(api, Api.GET_FW_VERSION, "GetVersion");
        api.get_card_uid(0, 0, 0, new byte[16], out len, Console.Write);
        PrintReply(api, Api.GET_CARD_UID, "get_card_uid");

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

    // Waits for the command's reply in the reply table and prints what get_out_data makes of it.
    static void PrintReply(Api api, byte cmd, string name)
    {
        CmdReply reply = null;
        for (int i = 0; i < 200 && !Api.dictionary_cmd_rev.TryGetValue(cmd, out reply); i++)
            Thread.Sleep(10);
        if (reply == null)
        {
            Console.WriteLine("{0}: no reply", name);
            return;
        }
        var data = new byte[256];
        int ret = api.get_out_data(reply.Reply, reply.Reply_len, data, out int len);
        Console.WriteLine("{0}: {1} {2}", name, ret, BitConverter.ToString(data, 0, len));
    }
}
