/*
 * Checks Api with no reader module attached: the frame a command builds and its error when the
 * port is closed, how get_out_data judges reply frames, and opening a card through PC/SC.
 */
using System.Collections.Generic;
using System.Text;
using NFC_Demo_lib;
using Xunit;

public class ApiTests
{
    [Fact]
    public void CommandWithPortClosedReportsItAndTheFrame()
    {
        var trace = new List<string>();
        Assert.Equal(-5, new Api().set_dev_addr(1, 5, trace.Add));
        // The frame reads STX 60, address 01, length 00 02, command 03, payload 01 05, then the
        // XOR of all of these, 64.
        Assert.Equal(new[] { "通讯端口没有打开\r\n", "发送  60 01 00 02 03 01 05 64 \r\n" }, trace);
    }

    [Fact]
    public void GetOutDataRules()
    {
        var api = new Api();
        var outData = new byte[8];
        int outLen;
        Assert.Equal(0, api.get_out_data(new byte[] { 0x60, 0x00, 0x00, 0x03, 0x0F, 0x31, 0x2E, 0x30, 0x43 }, 9, outData, out outLen));
        Assert.Equal("1.0", Encoding.ASCII.GetString(outData, 0, outLen));
        // With an E0 start byte, the result is the reply's status byte, here 04.
        Assert.Equal(0x04, api.get_out_data(new byte[] { 0xE0, 0x00, 0x00, 0x01, 0x16, 0x04, 0xF3 }, 7, outData, out outLen));
        Assert.Equal(-2, api.get_out_data(new byte[] { 0x61, 0x00, 0x00, 0x01, 0x16, 0x04, 0x72 }, 7, outData, out outLen));
        // A wrong check byte (44 instead of 43) fails like a wrong start byte, while a buffer too
        // small for the payload gives -4.
        Assert.Equal(-2, api.get_out_data(new byte[] { 0x60, 0x00, 0x00, 0x03, 0x0F, 0x31, 0x2E, 0x30, 0x44 }, 9, outData, out outLen));
        Assert.Equal(-4, api.get_out_data(new byte[] { 0x60, 0x00, 0x00, 0x03, 0x0F, 0x31, 0x2E, 0x30, 0x43 }, 9, new byte[2], out outLen));
    }

    [Fact]
    public void OpenCardThroughPcsc()
    {
        var api = new Api();
        Assert.Equal(0, api.openCard("Virtual PCD 00 00"));
        api.closeCard();
        // The PC/SC error code from SCardConnect comes back unchanged.
        Assert.Equal(unchecked((int)0x80100009), api.openCard("No Such Reader 00 00"));
        api.closePcsc();
    }
}
