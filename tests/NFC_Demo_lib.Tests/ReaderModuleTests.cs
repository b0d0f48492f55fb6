/*
 * Runs Api against the reader module program on the serial line named by NFC_PORT, through one
 * Link that opens the port and starts the background read thread for the whole class. Each test
 * sends commands, waits until the read thread stores the reply frame in Api.dictionary_cmd_rev
 * under its command byte, and decodes it with get_out_data. After every test, Dispose sends a
 * factory reset. That reset restores the address, work mode, keys and user data, but it leaves M1
 * blocks, sector keys, wallets and Ultralight pages untouched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using NFC_Demo_lib;
using Xunit;

// Api against the reader module stand-in on the serial line named by NFC_PORT (stubs/run.sh).
public class ReaderModuleTests : IClassFixture<ReaderModuleTests.Link>, IDisposable
{
    /// <summary>
    /// xUnit creates this once for the test class, so every test shares the port, the thread and
    /// the trace list.
    /// </summary>
    public class Link : IDisposable
    {
        public readonly Api api = new Api();
        public readonly List<string> trace = new List<string>();
        public readonly int opened;
        readonly Thread reader;

        public Link()
        {
            // The result is stored rather than asserted, so a failed open shows up in SerialLink
            // instead of breaking the constructor.
            opened = api.openPort(Environment.GetEnvironmentVariable("NFC_PORT"), 115200, 8, Parity.None, StopBits.One);
            reader = new Thread(api.backend_upload_data_handle) { IsBackground = true };
            // The callback runs on the read thread while tests read the trace, so both sides lock
            // the list.
            api.start_backend_read_thread(reader, m => { lock (trace) trace.Add(m); });
        }

        public void Dispose()
        {
            // The thread is stopped before the port it reads from is closed.
            api.stop_backend_read_thread(reader);
            api.closePort();
        }
    }

    readonly Link link;
    readonly Api api;

    public ReaderModuleTests(Link link)
    {
        this.link = link;
        api = link.api;
    }

    /// <summary>
    /// Runs after each test and does not wait for the module's reply to the reset.
    /// </summary>
    public void Dispose()
    {
        // back to the stand-in's defaults
        api.factory_setting(0, null);
    }

    // Sends a command and returns what it returns, which is get_out_data on the reply the
    // background thread stores for it; data is that reply's payload.
    static int Reply(Api api, byte cmd, Func<Api.CallbackDelegate, int> send, out byte[] data)
    {
        // Removing any earlier entry first ensures that the loop below can only find a frame
        // stored after this send.
        Api.dictionary_cmd_rev.Remove(cmd);
        int sent = send(null);
        var waited = Stopwatch.StartNew();
        CmdReply reply;
        while (!Api.dictionary_cmd_rev.TryGetValue(cmd, out reply))
        {
            // Fails after five seconds; the 10 ms sleep keeps the wait from spinning.
            Assert.True(waited.ElapsedMilliseconds < 5000, "no reply to " + cmd);
            Thread.Sleep(10);
        }
        // Large enough for every payload these tests expect; a smaller buffer would make
        // get_out_data return -4.
        var outData = new byte[256];
        int outLen;
        // The command's own return must match get_out_data's verdict on the stored frame: 0 for a
        // normal reply, or the status byte of an E0 reply, such as 0x03 for a key mismatch.
        Assert.Equal(sent, api.get_out_data(reply.Reply, reply.Reply_len, outData, out outLen));
        data = outData.Take(outLen).ToArray();
        return sent;
    }

    int Reply(byte cmd, Func<Api.CallbackDelegate, int> send, out byte[] data) => Reply(api, cmd, send, out data);

    int Reply(byte cmd, Func<Api.CallbackDelegate, int> send) => Reply(api, cmd, send, out _);

    [Fact]
    public void SerialLink()
    {
        // A path that does not exist gives -1.
        Assert.Equal(0, link.opened);
        Assert.Equal(-1, new Api().openPort("/dev/no-such-port", 115200, 8, Parity.None, StopBits.One));
    }

    [Fact]
    public void ReaderSettings()
    {
        byte[] data;
        byte addr = 0;
        int len = 0;
        var version = new byte[16];
        // GetVersion also copies the version into its buffer, so the stored reply and the out
        // buffer are both checked.
        Assert.Equal(0, Reply(Api.GET_FW_VERSION, cb => api.GetVersion(0, version, out len, cb), out data));
        Assert.Equal("1.0", Encoding.ASCII.GetString(data));
        Assert.Equal("1.0", Encoding.ASCII.GetString(version, 0, len));
        // The module stamps the new address on its later replies, and the following commands
        // address it as 5.
        Assert.Equal(0, Reply(Api.SET_DEV_ADDR, cb => api.set_dev_addr(0, 5, cb)));
        Assert.Equal(0, Reply(Api.GET_DEV_ADDR, cb => api.get_dev_addr(5, out addr, cb), out data));
        Assert.Equal(new byte[] { 5 }, data);
        Assert.Equal(5, addr);
        Assert.Equal(0, Reply(Api.SET_WORK_MODE, cb => api.set_work_mode(5, new byte[] { 2, 7 }, cb)));
        Assert.Equal(0, Reply(Api.GET_WORK_MODE, cb => api.get_work_mode(5, new byte[8], out len, cb), out data));
        Assert.Equal(new byte[] { 2, 7 }, data);
        Assert.Equal(0, Reply(Api.SET_USER_DATA, cb => api.set_user_data(5, 10, new byte[] { 0xAB, 0xCD }, cb)));
        // desChangKeySetting sends GET_USER_DATA here. Reading 4 bytes from offset 9 around the
        // two bytes written at offset 10 gives 00 AB CD 00.
        Assert.Equal(0, Reply(Api.GET_USER_DATA, cb => api.desChangKeySetting(5, 9, 4, new byte[8], out len, cb), out data));
        Assert.Equal(new byte[] { 0, 0xAB, 0xCD, 0 }, data);
        Assert.Equal(0, Reply(Api.SET_UR_BAUDRATE, cb => api.setUARTBaudRate(5, 3, cb)));
        Assert.Equal(0, Reply(Api.CTRL_BUZ_LED, cb => api.ctrl_buz_led(5, 10, cb)));
        // After the reset, the address is 0 again and the work mode is the single byte 00, as the
        // last two checks show.
        Assert.Equal(0, Reply(Api.FACTORY_SET, cb => api.factory_setting(5, cb)));
        Assert.Equal(0, Reply(Api.GET_DEV_ADDR, cb => api.get_dev_addr(0, out addr, cb), out data));
        Assert.Equal(new byte[] { 0 }, data);
        Assert.Equal(0, Reply(Api.GET_WORK_MODE, cb => api.get_work_mode(0, new byte[8], out len, cb), out data));
        Assert.Equal(new byte[] { 0 }, data);
    }

    [Fact]
    public void M1Card()
    {
        byte[] data;
        int len;
        var uid = new byte[] { 0x8A, 0x3C, 0x52, 0x19 };
        // Bytes 1 through 16, so a read of zeros or of another block would not match.
        var block = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        var key = new byte[] { 1, 2, 3, 4, 5, 6 };
        Assert.Equal(0, Reply(Api.GET_CARD_UID, cb => api.get_card_uid(0, 0, 0, new byte[8], out len, cb), out data));
        Assert.Equal(uid, data);
        // Block 8 lies in sector 2 (8 / 4); that sector's key and the RW key both start as six FF
        // bytes, so the write is allowed.
        Assert.Equal(0, Reply(Api.WRITE_M1_DATA, cb => api.write_m1_data(0, 0, 0, 8, block, cb)));
        Assert.Equal(0, Reply(Api.READ_M1_DATA, cb => api.read_m1_data(0, 0, 0, 8, new byte[16], out len, cb), out data));
        Assert.Equal(block, data);
        // a sector with a new key can be read only with that key as the RW key
        Assert.Equal(0, Reply(Api.SECTOR_ENCRYPT, cb => api.sector_encrypt(0, 0, 0, 2, key, cb)));
        // Status 0x03 is the module's authentication error: sector 2's key no longer equals the RW
        // key.
        Assert.Equal(0x03, Reply(Api.READ_M1_DATA, cb => api.read_m1_data(0, 0, 0, 8, new byte[16], out len, cb)));
        Assert.Equal(0, Reply(Api.SET_RW_KEY, cb => api.set_rw_key(0, key, cb)));
        Assert.Equal(0, Reply(Api.READ_M1_DATA, cb => api.read_m1_data(0, 0, 0, 8, new byte[16], out len, cb), out data));
        Assert.Equal(block, data);
        // Sector keys survive the factory reset, so sector 2 is returned to six FF bytes. The
        // original key must first equal the sector's key before the change is accepted.
        Assert.Equal(0, Reply(Api.SET_ORIG_KEY, cb => api.set_orig_key(0, key, cb)));
        Assert.Equal(0, Reply(Api.SECTOR_ENCRYPT, cb => api.sector_encrypt(0, 0, 0, 2, Enumerable.Repeat((byte)0xFF, 6).ToArray(), cb)));
    }

    [Fact]
    public void EWallet()
    {
        byte[] data;
        int len;
        // The wallet on block 4 (sector 1) is set to 0x100 = 256, and each balance comes back as 4
        // big-endian bytes.
        Assert.Equal(0, Reply(Api.INIT_E_WALLET, cb => api.init_e_wallet(0, 0, 0, 4, new byte[] { 0, 0, 1, 0 }, new byte[4], out len, cb), out data));
        Assert.Equal(new byte[] { 0, 0, 1, 0 }, data);
        // 0x100 + 0x20 = 0x120.
        Assert.Equal(0, Reply(Api.TOP_UP_E_WALLET, cb => api.top_up_e_wallet(0, 0, 0, 4, new byte[] { 0, 0, 0, 0x20 }, new byte[4], out len, cb), out data));
        Assert.Equal(new byte[] { 0, 0, 1, 0x20 }, data);
        // 0x120 − 0x30 = 0xF0 = 240.
        Assert.Equal(0, Reply(Api.WITHHOLD_E_WALLET, cb => api.withhold_e_wallet(0, 0, 0, 4, new byte[] { 0, 0, 0, 0x30 }, new byte[4], out len, cb), out data));
        Assert.Equal(new byte[] { 0, 0, 0, 0xF0 }, data);
        Assert.Equal(0, Reply(Api.E_WALLET_BALANCE, cb => api.get_e_balance(0, 0, 0, 4, new byte[4], out len, cb), out data));
        Assert.Equal(new byte[] { 0, 0, 0, 0xF0 }, data);
        // 0xF1 is one more than the balance, so the module refuses with status 0x04 before
        // subtracting anything.
        Assert.Equal(0x04, Reply(Api.WITHHOLD_E_WALLET, cb => api.withhold_e_wallet(0, 0, 0, 4, new byte[] { 0, 0, 0, 0xF1 }, new byte[4], out len, cb)));
    }

    [Fact]
    public void Ultralight()
    {
        byte[] data;
        // Only the first byte of page 5 is written; a read returns the whole 4-byte page.
        Assert.Equal(0, Reply(Api.WRITE_ULTRALIGHT, cb => api.write_ultralight(0, 5, 0x42, cb)));
        Assert.Equal(0, Reply(Api.READ_ULTRALIGHT, cb => api.read_ultralight(0, 5, cb), out data));
        Assert.Equal(new byte[] { 0x42, 0, 0, 0 }, data);
    }

    [Fact]
    public void CpuCard()
    {
        byte[] data;
        Assert.Equal(0, Reply(Api.CPU_RATS, cb => api.cpu_rats(0, cb), out data));
        Assert.Equal(new byte[] { 0x05, 0x78, 0x80, 0x70, 0x02 }, data);
        // A GET CHALLENGE for 8 bytes returns 8 random bytes plus 90 00, so only the length and
        // the status word can be checked.
        Assert.Equal(0, Reply(Api.CPU_APDU, cb => api.cpu_apdu(0, new byte[] { 0x00, 0x84, 0x00, 0x00, 0x08 }, cb), out data));
        Assert.Equal(10, data.Length);
        Assert.Equal(new byte[] { 0x90, 0x00 }, data.Skip(8));
    }

    /// <summary>
    /// Takes the same lock that the read thread's callback uses.
    /// </summary>
    bool Traced(string message)
    {
        lock (link.trace)
            return link.trace.Contains(message);
    }

    [Fact]
    public void BackgroundLoop()
    {
        byte[] data;
        int len;
        // an upload frame is traced but not stored
        Api.dictionary_cmd_rev.Remove(Api.UPLOAD_CMD_DATA);
        // The module sends the card's UID as an upload frame whose check byte is 89. The read
        // thread traces that frame with the 接收 prefix but stores nothing under its command byte.
        Assert.Equal(0, api.upload_cmd_data(0, new byte[8], out len, null));
        var upload = "接收  60 00 00 04 10 8A 3C 52 19 89 \r\n";
        // Polled, because the frame arrives on the read thread.
        for (var waited = Stopwatch.StartNew(); !Traced(upload); Thread.Sleep(10))
            Assert.True(waited.ElapsedMilliseconds < 5000, "no upload frame");
        Assert.False(Api.dictionary_cmd_rev.ContainsKey(Api.UPLOAD_CMD_DATA));

        // each command's entry keeps its own frame
        Assert.Equal(0, Reply(Api.GET_FW_VERSION, cb => api.GetVersion(0, new byte[16], out len, cb)));
        // A second command must leave the first command's entry intact; that entry is read back
        // below.
        Assert.Equal(0, Reply(Api.GET_CARD_UID, cb => api.get_card_uid(0, 0, 0, new byte[8], out len, cb)));
        var version = Api.dictionary_cmd_rev[Api.GET_FW_VERSION];
        var outData = new byte[16];
        Assert.Equal(0, api.get_out_data(version.Reply, version.Reply_len, outData, out len));
        Assert.Equal("1.0", Encoding.ASCII.GetString(outData, 0, len));

        // noise before a frame is dropped: a line of the test's own, whose other end the test writes
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        // socat links two ptys, a and b, so bytes the test writes to b arrive on a, which the
        // second Api opens.
        var socat = Process.Start("socat", string.Format("pty,raw,echo=0,link={0}/a pty,raw,echo=0,link={0}/b", dir));
        try
        {
            // The links appear only after socat has started, and opening a before then would fail.
            while (!File.Exists(dir + "/a") || !File.Exists(dir + "/b"))
                Thread.Sleep(10);
            var noisy = new Api();
            Assert.Equal(0, noisy.openPort(dir + "/a", 115200, 8, Parity.None, StopBits.One));
            // a command that gets no reply times out
            Assert.Equal(-1, noisy.GetVersion(0, new byte[16], out len, null));
            var reader = new Thread(noisy.backend_upload_data_handle) { IsBackground = true };
            noisy.start_backend_read_thread(reader, null);
            using (var other = new FileStream(dir + "/b", FileMode.Open))
            {
                Reply(noisy, Api.GET_FW_VERSION, cb =>
                {
                    // Two noise bytes come first, then a GET_FW_VERSION reply with payload 7F and
                    // check byte 11 (60^00^00^01^0F^7F). The thread has to skip ahead to the 60 to
                    // find the frame.
                    other.Write(new byte[] { 0x01, 0x35, 0x60, 0x00, 0x00, 0x01, 0x0F, 0x7F, 0x11 }, 0, 9);
                    other.Flush();
                    // Returning 0 makes Reply expect get_out_data to accept the frame.
                    return 0;
                }, out data);
                Assert.Equal(new byte[] { 0x7F }, data);
                // the thread ends once stopped, though no more bytes arrive
                noisy.stop_backend_read_thread(reader);
                // Gives the stopped thread up to three seconds to end.
                Assert.True(reader.Join(3000));
                noisy.closePort();
            }
        }
        finally
        {
            // The pty pair is ended before the directory holding its links is removed.
            socat.Kill();
            Directory.Delete(dir, true);
        }
    }
}
