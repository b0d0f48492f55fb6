// Stand-in for a contact smart card (a device) in the vsmartcard virtual reader "Virtual PCD 00 00":
// it connects to vpcd on localhost (port 35963, or the one given) and answers its protocol, each
// message a 2-byte big-endian length then its bytes: a 1-byte control message (0 power off, 1 on,
// 2 reset, 4 ATR request; only 4 is answered, with the ATR) or an APDU, answered 6D 00 (instruction
// not supported). Usage: VirtualCard [port]; prints "ready" once pcscd has powered it on and read its ATR.
using System.Net.Sockets;

byte[] atr = { 0x3B, 0x80, 0x80, 0x01, 0x01 }; // T=0 and T=1, no historical bytes
var port = args.Length > 0 ? int.Parse(args[0]) : 35963;
bool powered = false, ready = false;
while (true)
{
    try
    {
        using var tcp = new TcpClient("localhost", port);
        var s = tcp.GetStream();
        var len = new byte[2];
        while (true)
        {
            s.ReadExactly(len);
            var msg = new byte[len[0] << 8 | len[1]];
            s.ReadExactly(msg);
            if (msg.Length == 1 && msg[0] != 4)
            {
                powered = msg[0] == 1;
                continue;
            }
            var answer = msg.Length == 1 ? atr : new byte[] { 0x6D, 0x00 };
            s.Write([(byte)(answer.Length >> 8), (byte)answer.Length, .. answer]);
            if (msg.Length == 1 && powered && !ready)
            {
                Console.WriteLine("ready");
                ready = true;
            }
        }
    }
    catch (Exception)
    {
        Thread.Sleep(200);
    }
}
