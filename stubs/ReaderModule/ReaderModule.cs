// Stand-in for the serial NFC/RFID reader module (a device) that Api.cs drives, with one card in
// its field. It answers each request frame on a serial line (here one end of a socat pty pair) by
// the module's protocol, computing every answer from its state: its settings, the card's M1 blocks,
// sector keys and e-wallet values, Ultralight pages and a CPU card.
// Usage: ReaderModule <serial line>; prints "ready" once the line is open.
using System.Text;

var line = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
Console.WriteLine("ready");
var module = new Module();
var frame = new List<byte>();
int b;
while ((b = line.ReadByte()) >= 0)
{
    if (frame.Count == 0 && b != Module.STX)
        continue;
    frame.Add((byte)b);
    if (frame.Count < 6 || frame.Count < (frame[2] << 8 | frame[3]) + 6)
        continue;
    var reply = module.Answer(frame[4], frame.Skip(5).Take(frame.Count - 6).ToArray());
    line.Write(reply, 0, reply.Length);
    line.Flush();
    frame.Clear();
}

class ModuleError(byte status) : Exception
{
    public byte Status = status;
}

class Module
{
    public const byte STX = 0x60, STX_ERR = 0xE0;
    const byte CTRL_BUZ_LED = 0x0A;
    // error statuses of an 0xE0 reply
    const byte ERR_CMD = 0x01, ERR_PARAM = 0x02, ERR_AUTH = 0x03, ERR_BALANCE = 0x04;
    const string Version = "1.0";
    static readonly byte[] Uid = { 0x8A, 0x3C, 0x52, 0x19 };
    static readonly byte[] Ats = { 0x05, 0x78, 0x80, 0x70, 0x02 };
    static readonly byte[] Ack = { };

    byte addr, baudRate;
    byte[] mode = null!, rwKey = null!, origKey = null!, userData = null!;
    readonly byte[][] blocks = New(64, 16), sectorKeys = New(16, 6, 0xFF), pages = New(16, 4);
    readonly uint[] wallets = new uint[64];

    public Module() => FactorySet();

    static byte[][] New(int count, int size, byte fill = 0) =>
        Enumerable.Range(0, count).Select(_ => Enumerable.Repeat(fill, size).ToArray()).ToArray();

    void FactorySet()
    {
        addr = 0;
        baudRate = 0;
        mode = new byte[] { 0x00 };
        rwKey = Enumerable.Repeat((byte)0xFF, 6).ToArray();
        origKey = (byte[])rwKey.Clone();
        userData = new byte[256];
    }

    // The reply frame to one request: [STX, addr, len hi, len lo, cmd, result, XOR], or
    // [STX_ERR, addr, 0, 1, cmd, status, XOR].
    public byte[] Answer(byte cmd, byte[] payload)
    {
        // every payload but CTRL_BUZ_LED's starts with the warning-tone byte
        var p = cmd == CTRL_BUZ_LED ? payload : payload.Skip(1).ToArray();
        try
        {
            return Frame(STX, cmd, Handle(cmd, p));
        }
        catch (ModuleError e)
        {
            return Frame(STX_ERR, cmd, new[] { e.Status });
        }
        catch (SystemException) // an address or length outside the memory
        {
            return Frame(STX_ERR, cmd, new[] { ERR_PARAM });
        }
    }

    byte[] Frame(byte start, byte cmd, byte[] data)
    {
        var f = new List<byte> { start, addr, (byte)(data.Length >> 8), (byte)data.Length, cmd };
        f.AddRange(data);
        f.Add(f.Aggregate((byte)0, (x, y) => (byte)(x ^ y)));
        return f.ToArray();
    }

    byte[] Handle(byte cmd, byte[] p)
    {
        switch (cmd)
        {
            case 0x01: baudRate = p[0]; return Ack;
            case 0x02: return new[] { addr };
            case 0x03: addr = p[0]; return Ack;
            case 0x04: mode = p; return Ack;
            case 0x05: return mode;
            case 0x06: rwKey = p; return Ack;
            case 0x07: origKey = p; return Ack;
            case 0x08: Array.Copy(p, 1, userData, p[0], p.Length - 1); return Ack;
            case 0x09: return userData[p[0]..(p[0] + p[1])];
            case CTRL_BUZ_LED: return Ack;
            case 0x0E: FactorySet(); return Ack;
            case 0x0F: return Encoding.ASCII.GetBytes(Version);
            case 0x10: // UPLOAD_CMD_DATA: the card's UID goes up as an upload frame
            case 0x11: return Uid;
            case 0x12: return (byte[])Block(p[2]).Clone();
            case 0x13:
                if (p.Length != 3 + 16) throw new ModuleError(ERR_PARAM);
                Array.Copy(p, 3, Block(p[2]), 0, 16);
                return Ack;
            case 0x14:
                if (!sectorKeys[p[2]].SequenceEqual(origKey)) throw new ModuleError(ERR_AUTH);
                sectorKeys[p[2]] = p[3..];
                return Ack;
            case 0x15: Block(p[2]); wallets[p[2]] = Value(p); return Balance(p[2]);
            case 0x16:
                Block(p[2]);
                if (Value(p) > wallets[p[2]]) throw new ModuleError(ERR_BALANCE);
                wallets[p[2]] -= Value(p);
                return Balance(p[2]);
            case 0x17: Block(p[2]); wallets[p[2]] += Value(p); return Balance(p[2]);
            case 0x18: Block(p[2]); return Balance(p[2]);
            case 0x19: return (byte[])pages[p[0]].Clone();
            case 0x1A: pages[p[0]][0] = p[1]; return Ack;
            case 0x23: return Ats;
            case 0x24: return Apdu(p);
            default: throw new ModuleError(ERR_CMD);
        }
    }

    // An M1 block, once its sector's key matches the RW key.
    byte[] Block(byte n)
    {
        if (!sectorKeys[n / 4].SequenceEqual(rwKey)) throw new ModuleError(ERR_AUTH);
        return blocks[n];
    }

    static uint Value(byte[] p) => (uint)(p[3] << 24 | p[4] << 16 | p[5] << 8 | p[6]);

    byte[] Balance(byte n) => new[] { (byte)(wallets[n] >> 24), (byte)(wallets[n] >> 16), (byte)(wallets[n] >> 8), (byte)wallets[n] };

    // The CPU card knows GET CHALLENGE (00 84 00 00 Le); any other instruction gets 6D 00.
    static byte[] Apdu(byte[] apdu)
    {
        if (apdu.Length != 5 || apdu[0] != 0x00 || apdu[1] != 0x84)
            return new byte[] { 0x6D, 0x00 };
        var r = new byte[apdu[4] + 2];
        Random.Shared.NextBytes(r);
        r[^2] = 0x90;
        r[^1] = 0x00;
        return r;
    }
}
