/*
 * Holds the latest reply frame stored for one command byte in Api.dictionary_cmd_rev, with its
 * length and a flag.
 */
namespace NFC_Demo_lib
{
    /// <summary>
    /// 指令结果表中一条指令的最新回复帧 (Api.dictionary_cmd_rev)
    /// </summary>
    public class CmdReply
    {
        public bool Flag { get; set; }
        public byte[] Reply { get; set; }
        public int Reply_len { get; set; }

        public CmdReply(bool flag, byte[] reply, int replyLen)
        {
            Flag = flag;
            Reply = reply;
            Reply_len = replyLen;
        }
    }
}
