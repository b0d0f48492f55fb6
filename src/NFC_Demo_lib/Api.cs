/*
 * Drives a card reader over a serial port using a framed request and reply protocol, and forwards
 * a few card calls to a PCSCDEV instance. Each public command method builds a payload, usually led
 * by warning_tone, and passes it through optFunction to serial_optFunction. serial_optFunction
 * frames the payload, writes it, then polls current_reply_len until a reply arrives or RevTimeout
 * passes. Replies are assembled only by backend_upload_data_handle on a separate thread, so
 * callers must call openPort and start_backend_read_thread before any command, or every command
 * returns ERR_TIMEOUT.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using System.Timers;

using RFID;

namespace NFC_Demo_lib
{
    /// <summary>
    /// Holds one serial port and the reply buffers shared between the caller's thread and the read
    /// thread. An instance serves one command at a time, because every call reuses current_reply
    /// and current_reply_len.
    /// </summary>
    public  class Api
    {
        #region API error code

        // Frame_Length longest  = data_length + 6 
        private const int BUFFER_SIZE = 600;

        // time to wait for microcontroller response
        private const int READ_TIMEOUT														= 500;

        /* error code */
        private const int ERR_TIMEOUT   =    -1;        //time out, no data to read
        /// <summary>
        /// Local errors are negative, which keeps them apart from the device's own error codes.
        /// get_out_data returns a device code as the first payload byte of an error frame, which is
        /// 0 to 255.
        /// </summary>
        private const int ERR_FORMAT    =    -2;        //reader response format error
        private const int ERR_ACK       =    -3;        //server side error
        private const int ERR_PARAM     =    -4;        //input param wrong
        private const int ERR_COM       =    -5;        //serial port operation failed
        #endregion

        #region protocol param

        /// <summary>
        /// Start byte of every request and of a successful reply.
        /// </summary>
        private const byte STX			= 0x60;
        /// <summary>
        /// Start byte of a reply whose payload begins with an error code instead of data.
        /// </summary>
        private const byte STX_ERR		= 0xE0;

		#endregion

		#region API function code
		/* function code */
		public const byte SET_UR_BAUDRATE		= 0x01;
		public const byte GET_DEV_ADDR			= 0x02;
		public const byte SET_DEV_ADDR			= 0x03;
		public const byte SET_WORK_MODE			= 0x04;
		public const byte GET_WORK_MODE			= 0x05;
		public const byte SET_RW_KEY			= 0x06;
		public const byte SET_ORIG_KEY			= 0x07;
		public const byte SET_USER_DATA			= 0x08;
		public const byte GET_USER_DATA			= 0x09;
		public const byte CTRL_BUZ_LED			= 0x0A;
		public const byte FACTORY_SET			= 0x0E;
		public const byte GET_FW_VERSION		= 0x0F;
		/// <summary>
		/// The background loop does not record replies with this command byte in
		/// dictionary_cmd_rev.
		/// </summary>
		public const byte UPLOAD_CMD_DATA		= 0x10;
		public const byte GET_CARD_UID			= 0x11;
		public const byte READ_M1_DATA			= 0x12;
		public const byte WRITE_M1_DATA			= 0x13;
		public const byte SECTOR_ENCRYPT		= 0x14;
		public const byte INIT_E_WALLET			= 0x15;
		public const byte WITHHOLD_E_WALLET		= 0x16;
		public const byte TOP_UP_E_WALLET		= 0x17;
		public const byte E_WALLET_BALANCE		= 0x18;
		public const byte READ_ULTRALIGHT		= 0x19;
		public const byte WRITE_ULTRALIGHT		= 0x1A;
		public const byte CPU_RATS				= 0x23;
		public const byte CPU_APDU				= 0x24;
		#endregion

        /// <summary>
        /// Static, so all Api instances share one table. The read thread keeps one CmdReply per
        /// command byte, holding the latest full reply frame including header and checksum, and
        /// sets Flag to true on each update.
        /// </summary>
        static public Dictionary<byte, CmdReply> dictionary_cmd_rev = new Dictionary<byte, CmdReply>(); //接收指令总表
        /// <summary>
        /// Created in the constructor and used only by openCard, closePcsc and closeCard.
        /// </summary>
        public PCSCDEV pcsc_dev = null;
        private SerialPort port;
        /// <summary>
        /// Nothing in this class changes this value, so it stays 0x01.
        /// </summary>
        private byte warning_tone = 0x01; //控制蜂鸣与LED  1-开启    0-关闭
        /// <summary>
        /// Set by Timer_Elapsed on a timer thread and polled by serial_optFunction's wait loop. It
        /// is reset to false before each wait.
        /// </summary>
        private bool isTimeout = false;

        /// <summary>
        /// Milliseconds that serial_optFunction waits for the read thread to deliver a reply before
        /// returning ERR_TIMEOUT.
        /// </summary>
        private int RevTimeout = 400;


        /// <summary>
        /// Recorded before each send. It is only printed in the read thread's console log line.
        /// </summary>
        private byte current_cmd = 0;
        /// <summary>
        /// Holds the latest complete frame from the read thread. That loop drops any frame longer
        /// than these 2048 bytes.
        /// </summary>
        private byte[] current_reply = new byte[2048];
        /// <summary>
        /// Acts as the handshake between the threads. serial_optFunction sets it to 0 before
        /// writing and waits for a non-zero value, which the read thread sets after copying a
        /// frame.
        /// </summary>
        private int current_reply_len = 0;
        private object locker = new object();

        /// <summary>
        /// Receives text log lines: hex dumps of sent and received frames, and a message when the
        /// port is not open.
        /// </summary>
        public delegate void CallbackDelegate(string message);

        public Api()
        {
            // The port is created unconfigured; openPort applies its settings.
            port = new SerialPort();
            pcsc_dev = new PCSCDEV();
        }
        #region 组合API
        public int openCard(string card_name)
        {
            // Passes the name straight to iniCPUCard and returns its result unchanged; the serial
            // port plays no part in this call.
            return pcsc_dev.iniCPUCard(card_name);
        }
        public void closePcsc()
        {
            if (pcsc_dev!=null)
            pcsc_dev.closePcsc_dev();
        }
        public void closeCard()
        {
              if (pcsc_dev!=null)
            pcsc_dev.closePcsc_card();
        }
        #endregion
        #region 串口
        /// <summary>
        /// Returns 0 once the port is open and -1 on any exception, without keeping the exception.
        /// </summary>
        public int openPort(string portName, int baudrate, byte dataBits, Parity parity, StopBits stopBits)
        {
            try
            {
                port.PortName = portName;
                port.BaudRate = baudrate;
                port.DataBits = dataBits;
                port.Parity = parity;
                port.StopBits = stopBits;
                // ReadBufferSize has to be set before Open, because SerialPort refuses the change
                // on an open port.
                port.ReadBufferSize = 8192;
                // ReadByte in the background loop returns at least this often, so the loop can be stopped.
                port.ReadTimeout = READ_TIMEOUT;
                port.Open();

                return 0;
            }
            catch (Exception )
            {
                return -1;
            }
        }

        /// <summary>
        /// After closing, the read thread skips reading on each pass because it checks IsOpen
        /// first, but the thread itself keeps running.
        /// </summary>
        public void closePort()
        {
            if (this.port.IsOpen)
            {
                this.port.Close();
            }
        }
        #endregion


        #region 校验和计算
        // CRC computation:
        private byte makeCRC(byte[] data, int start, int end)
        {
            // XOR of data[start] through data[end-1], the same result as makeXor. An empty range,
            // where start equals end, gives 0.
            byte crc = 0;
            for (int i = start; i < end; i++)
            {
                crc ^= data[i];
            }
            return crc;
        }

        /// <summary>
        /// Computes the frame checksum as the XOR of data[start] through data[end-1]. For the
        /// request 60 00 00 01 0F 01 the result is 0x6F, which becomes the seventh byte sent.
        /// </summary>
        private byte makeXor(byte[] data, int start, int end)
        {
            byte bccDat = 0;
            for (int i = start; i < end; i++)
            {
                bccDat ^= data[i];
            }
            return bccDat;
        }
        #endregion

        #region 超时处理

        /// <summary>
        /// Runs once per wait on a thread-pool thread, because the timer's AutoReset is false. It
        /// only raises the flag that ends serial_optFunction's polling loop.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {

            isTimeout = true;
        }

        #endregion

        #region 解析返回数据

        /// <summary>
        /// Validates a reply frame and copies its payload, which starts at byte 5, into outData. It
        /// returns 0 for an STX frame, the first payload byte for an STX_ERR frame when outData is
        /// given, and ERR_ACK for an error frame with null outData. It returns ERR_FORMAT for a bad
        /// start byte, checksum or length, and ERR_PARAM when outData is too small. outLen holds
        /// the payload length, even when outData is null.
        /// </summary>
        public int get_out_data(byte[] inReply, int inLen, byte[] outData, out int outLen)
        {
            outLen = 0;
            // Checksum covers bytes 0 to inLen-2, the same span serial_optFunction covers when it
            // builds a frame.
            byte btXorDat = makeXor(inReply, 0, inLen - 1);

            if (inReply[0] != STX && inReply[0] != STX_ERR)
            {
                return ERR_FORMAT;
            }
            else
            {
                if (btXorDat == inReply[inLen - 1])
                {
                    // Reply length is a big-endian 16-bit count at bytes 2 and 3 plus 6 bytes of
                    // framing.
                    inLen = ((inReply[2] << 8) | inReply[3]) + 6;
                    if (inLen < 6)
                    {
                        return ERR_ACK;
                    }
                    else
                    {
                        // Example: bytes 2 and 3 of 00 04 give a 10-byte frame and a 4-byte
                        // payload at indices 5 to 8.
                        outLen = inLen - 6;
                        // Compares against the buffer's capacity, so the copy below cannot read
                        // past the end of inReply.
                        if (5 + outLen > inReply.Length)
                        {
                            outLen = 0;
                            return ERR_FORMAT;
                        }
                        // A payload of 2048 bytes or more is not copied, yet outLen keeps its
                        // length.
                        if ((outData != null) && (outLen < 2048))
                        {
                            if (outLen > outData.Length)
                            {
                                outLen = 0;
                                return ERR_PARAM;
                            }
                            // The payload is copied for error frames too, so the device's error
                            // code lands in outData[0].
                            Array.Copy(inReply, 5, outData, 0, outLen);
                        }
                        // Success is decided from inReply's start byte.
                        if (inReply[0] == STX)
                            return 0;
                        else
                        {
                            if (outData != null)
                                return outData[0];
                            else
                                return ERR_ACK;
                        }
                    }
                }
                // Reached when the last byte does not match the XOR of the bytes before it.
                return ERR_FORMAT;
            }
        }
        #endregion

        #region 协议函数体
        /// <summary>
        /// Sends one request frame and blocks the calling thread until the read thread delivers a
        /// reply or RevTimeout elapses. The inLen argument is replaced: the length comes from
        /// inData, or is 0 when inData is null. It returns ERR_COM when the port is closed,
        /// ERR_TIMEOUT when nothing arrives, and otherwise get_out_data's result.
        /// </summary>
        private int serial_optFunction(byte cmd, byte addr, byte[] inData, int inLen, byte[] outData, out int outLen,CallbackDelegate callBack)
        {
            int ret = 0;
            string message = "";
            outLen = 0;

            byte[] outBuffer = new byte[BUFFER_SIZE];


            if (inData != null)
            {
                inLen = inData.Length;
            }
            else
            {
                inLen = 0;
            }


            // Frame layout: start byte, device address, big-endian payload length, command byte,
            // payload, then the checksum. Example: a 300-byte payload puts 0x01 and 0x2C in bytes
            // 2 and 3.
            outBuffer[0] = STX;
            outBuffer[1] = addr;
            outBuffer[2] = (byte)(inLen >> 8 & 0xff);
            outBuffer[3] = (byte)(inLen & 0xff);
            outBuffer[4] = cmd;
            for (int i = 0; i < inLen; i++)
            {
                outBuffer[5 + i] = inData[i];
            }

            // The checksum sits right after the payload and covers every byte before it.
            outBuffer[5 + inLen] = makeXor(outBuffer, 0, 5 + inLen);

            
 
   
            // Sends; the reply is collected by the background read thread and parsed below.
            if (this.port.IsOpen == true)
            {
              

                current_cmd = cmd;
                // The background loop sets current_reply_len again once the reply is in current_reply.
                current_reply_len = 0;

                // current_reply_len is cleared before the write. If it were cleared after, a fast
                // reply could be wiped and the caller would wait out the full timeout.
                this.port.Write(outBuffer, 0, 6 + inLen);
            }
            else
            {
                ret = ERR_COM;
                if (callBack != null)
                {
                    callBack("通讯端口没有打开\r\n");
                }
             }

            // The frame is logged even when the port is closed, right after the not-open message.
            if (callBack != null)
            {          
                    {
                        message = "发送  ";

                        for (int i = 0; i < (6 + inLen); i++)
                        {
                            // Each byte becomes two uppercase hex digits and a space; 0x6F gives
                            // 6F.
                            message += string.Format("{0:X2} ", outBuffer[i]);
                        }
                        message += "\r\n";
                        callBack(message);
                    }
            }
 
            // Waits up to RevTimeout for the reply and parses it into outData and outLen.
            if (ret == 0)
            {
                isTimeout = false;
                // A one-shot timer of RevTimeout milliseconds ends the wait through Timer_Elapsed,
                // while the loop checks every millisecond.
                System.Timers.Timer timer = new System.Timers.Timer(RevTimeout);
                timer.AutoReset = false;
                timer.Elapsed += Timer_Elapsed;
                timer.Start();
                while ((current_reply_len == 0) && !isTimeout)
                {
                    Thread.Sleep(1);
                }
                timer.Dispose();
                // A reply that arrives after the timeout is not parsed here. It stays in
                // current_reply until the next send clears current_reply_len.
                if (current_reply_len == 0)
                    ret = ERR_TIMEOUT;
                else
                    ret = get_out_data(current_reply, current_reply_len, outData, out outLen);
            }
            return ret;
        }
        #endregion

        #region 获取设备固件版本号
        /// <summary>
        /// Sends GET_FW_VERSION with warning_tone as the only payload byte and copies the reply
        /// payload into version. version must be at least that long, or Array.Copy throws.
        /// versionLen stays 0 on any error.
        /// </summary>
        public int GetVersion(byte dev_id, byte[] version, out int versionLen,CallbackDelegate callBack)
        {
            byte[] revBuffer = new byte[BUFFER_SIZE];
            int revLen;
            byte[] inData = new byte[1] { warning_tone };
            // revLen is the reply's payload length, copied into version.
            int ret = optFunction(GET_FW_VERSION, dev_id, inData, inData.Length, revBuffer, out revLen,callBack);

            versionLen = 0;
            if (ret == 0)
            {

                versionLen = revLen;
                Array.Copy(revBuffer, version, versionLen);
            }
            return ret;
        }
        #endregion

        /// <summary>
        /// 后台线程读取数据
        /// </summary>
        /// <param name="o"></param>
        public void backend_upload_data_handle(object o)
        {

            // outIndex counts the bytes of the frame gathered so far. revLen is the expected full
            // frame length, and stays 0 until four bytes are in.
            int outIndex = 0;
            int revLen = 0;
            string message;
            byte[] RevBuffer = new byte[2048];
            // The thread argument must be a CallbackDelegate or null; start_backend_read_thread
            // supplies it.
            CallbackDelegate callBack = (CallbackDelegate)o;
            // There is no exit condition; the loop runs until the thread is aborted.
            while (true)
            {


                // While the port is closed nothing is read, and the loop goes straight to its next
                // pass.
                if (this.port.IsOpen == true)
                {
                    try
                    {


                        // Because openPort sets ReadTimeout, a quiet line makes ReadByte throw
                        // TimeoutException. The empty catch below absorbs it, so the loop goes on
                        // with its partial frame intact.
                        int ch = this.port.ReadByte();

                        if (ch != -1)
                        {
                            // Bytes seen before a start byte are dropped, which lets the loop pick
                            // up a new frame after noise or a lost byte.
                            if ((ch != STX) && (ch != STX_ERR) && (outIndex == 0))
                            {
                                outIndex = 0;
                                revLen = 0;
                                continue;
                            }
                            else
                            {
                                RevBuffer[outIndex++] = (byte)ch;
                            }
                        }

                        if (revLen == 0)
                        {
                            if (outIndex >= 4)
                            {
                                // Same length rule as get_out_data: the count at bytes 2 and 3 plus
                                // 6, giving the full frame size including header and checksum.
                                revLen = ((RevBuffer[2] << 8) | RevBuffer[3]) + 6;
                            }
                        }

                        // A header claiming 2048 or more bytes is treated as noise. The partial
                        // frame is dropped and the search for a start byte begins again.
                        if (revLen >= 2048)
                        {
                            revLen = 0;
                            outIndex = 0;
                        }

                        // The frame is complete here. For example, header length 00 04 gives
                        // revLen 10, so this branch runs on the tenth byte. The checksum is not
                        // checked here; get_out_data checks it.
                        if ((outIndex != 0) && (revLen != 0) && (outIndex >= revLen))
                        {
                            if (revLen > current_reply.Length)
                            {
                                revLen = 0;
                                outIndex = 0;
                                continue;
                            }
                            Console.WriteLine("outBuffer[4]= {0},{1},current_cmd= {2},time:{3}", RevBuffer[0], RevBuffer[4],current_cmd, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-ffff"));

                            // current_reply holds the latest frame; each new frame overwrites it,
                            // so the reply table keeps a copy of it.
                            Array.Copy(RevBuffer, 0, current_reply, 0, revLen);
                            // Setting the length is what releases serial_optFunction's wait, so
                            // the frame must be fully copied first.
                            current_reply_len = revLen;
                            //将回复数据保存到指令结果表中
                            if (RevBuffer[4] != UPLOAD_CMD_DATA)
                            {
                                //增加数据
                                if (!dictionary_cmd_rev.ContainsKey(RevBuffer[4]))
                                {
                                    // Take(revLen) trims the 2048-byte buffer down to the frame
                                    // length.
                                    CmdReply cmdReply = new CmdReply(true, current_reply.Take(revLen).ToArray(), revLen);
                                    dictionary_cmd_rev.Add(RevBuffer[4], cmdReply);
                                }
                                else//修改数据
                                {
                                    dictionary_cmd_rev[RevBuffer[4]].Reply = current_reply.Take(revLen).ToArray();
                                    dictionary_cmd_rev[RevBuffer[4]].Reply_len = revLen;
                                    dictionary_cmd_rev[RevBuffer[4]].Flag = true;
                                }
                            }
                    
                            // The callback runs on this read thread, not on the thread that sent
                            // the command.
                            if (callBack != null)
                            {  
                                {
                                    message = "接收  ";

                                    for (int i = 0; i < revLen; i++)
                                    {
                                        message += string.Format("{0:X2} ", RevBuffer[i]);
                                    }
                                    message += "\r\n";
                                    callBack(message);
                                }
                            }

                            // Reset so that the next start byte begins a new frame.
                            revLen = 0;
                            outIndex = 0;

                        }

                    }
                    catch (Exception)
                    {
                        
                    }

                }
            }
        }
        //启动后台线程
        public void start_backend_read_thread(Thread t,CallbackDelegate callBack)
        {
            if(t!=null)
            {
                // Passes callBack as the start argument, so t must be created with a
                // ParameterizedThreadStart that runs backend_upload_data_handle.
                t.Start(callBack);
            }
        }
        //结束后台线程
        public void stop_backend_read_thread(Thread t)
        {
            // Abort is the only way the read loop ends. A null thread is ignored.
            if(t!=null)
                t.Abort();
        }

        #region 接口函数公共部分
        private int optFunction(byte cmd, byte addr, byte[] inData, int inLen, byte[] outData, out int outLen,CallbackDelegate callBack)
        {
            // Every command method goes through here; it only forwards to serial_optFunction.
            return  serial_optFunction( cmd,  addr,  inData,  inLen,  outData, out outLen, callBack);
        }
        #endregion

        #region 设置工作模式
        /// <summary>
        /// The payload is warning_tone followed by mode_param. The reply goes into a local 100-byte
        /// buffer that is then discarded, so a reply payload over 100 bytes returns ERR_PARAM.
        /// </summary>
        public int set_work_mode(byte dev_id, byte[] mode_param,CallbackDelegate call)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.AddRange(mode_param);
            byte[] outData = new byte[100];
            int outLen;
            return optFunction(SET_WORK_MODE, dev_id, inList.ToArray(), inList.Count, outData, out outLen,call);
        }
        #endregion

        #region 获取读写设备地址
        /// <summary>
        /// The reply payload must be at most one byte, the address, or get_out_data returns
        /// ERR_PARAM. dev_addr is 0 on any error.
        /// </summary>
        public int get_dev_addr(byte dev_id, out byte dev_addr,CallbackDelegate callBack)
        {
            byte[] inData = new byte[1] { warning_tone};
            byte[] outData = new byte[1];
            int revLen;
            int ret = optFunction(GET_DEV_ADDR, dev_id, inData, 1,outData, out revLen, callBack);

            if (ret == 0)
            {
                dev_addr = outData[0];
            }
            else
            {
                dev_addr = 0;
            }
            return ret;
        }
        #endregion

        #region 设备读写设备地
        /// <summary>
        /// The payload is warning_tone then the new address. The request itself still goes to
        /// dev_id.
        /// </summary>
        public int set_dev_addr(byte dev_id, byte addr,CallbackDelegate callBack)
        {
            byte[] inData = new byte[2] { warning_tone, addr };

            byte[] revDat = new byte[100];
            int revLen;
            return optFunction(SET_DEV_ADDR, dev_id, inData, inData.Length, revDat, out revLen, callBack);
        }
        #endregion

        #region 获取读写设备工作模式
        /// <summary>
        /// mode_param receives the reply payload and param_len its length. mode_param must be large
        /// enough, or ERR_PARAM is returned.
        /// </summary>
        public int get_work_mode(byte dev_id, byte[] mode_param, out int param_len, CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add( warning_tone);
            return optFunction(GET_WORK_MODE, dev_id, inList.ToArray(), inList.Count, mode_param, out param_len, callBack);
        }
        #endregion

        #region 设置读写设备KeyAB 读写密钥
        /// <summary>
        /// The payload is warning_tone followed by every byte of pKey; the key length is not
        /// checked here. A reply with more than 5 payload bytes returns ERR_PARAM.
        /// </summary>
        public int set_rw_key(byte dev_id, byte[] pKey,CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.AddRange(pKey);

            int outLen;

            byte[] revDat = new byte[5];
            return optFunction(SET_RW_KEY, dev_id, inList.ToArray(), inList.Count, revDat, out outLen, callBack);
        }
        #endregion

        #region 设置原始密钥
        /// <summary>
        /// Same framing as set_rw_key, sent under SET_ORIG_KEY.
        /// </summary>
        public int set_orig_key(byte dev_id, byte[] pKey, CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.AddRange(pKey);

            int outLen;

            byte[] revDat = new byte[5];
            return optFunction(SET_ORIG_KEY, dev_id, inList.ToArray(), inList.Count, revDat, out outLen, callBack);
        }
        #endregion

        #region 对设备写自定义数据
        /// <summary>
        /// The payload is warning_tone, start_addr, then data.
        /// </summary>
        public int set_user_data(byte dev_id, byte start_addr, byte[] data, CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.Add(start_addr);
            inList.AddRange(data);
            int outLen;

            byte[] revDat = new byte[5];
            return optFunction(SET_USER_DATA, dev_id, inList.ToArray(), inList.Count, revDat, out outLen, callBack);
        }
        #endregion

        #region 读设备自定义数据
        /// <summary>
        /// Sends GET_USER_DATA with warning_tone, start_addr and try_get_len. user_data receives
        /// the reply payload, and actual_len is the length the device actually returned.
        /// </summary>
        public int desChangKeySetting(byte dev_id, byte start_addr, byte try_get_len, 
            byte[] user_data,out int actual_len,CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.Add(start_addr);
            inList.Add(try_get_len);
            return optFunction(GET_USER_DATA, dev_id, inList.ToArray(), inList.Count, user_data, out actual_len, callBack);
        }
        #endregion

        #region 控制蜂鸣器与LED灯
        /// <summary>
        /// Unlike the other commands, the payload is only the time byte, without warning_tone.
        /// </summary>
        public int ctrl_buz_led(byte dev_id, byte time,CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();

            inList.Add(time);
            int outLen;
            byte[] outData = new byte[5];
            return optFunction(CTRL_BUZ_LED, dev_id, inList.ToArray(), inList.Count, outData, out outLen, callBack);
        }
        #endregion

        #region 恢复出厂设置

        /// <summary>
        /// outData is null, so an error frame is reported as ERR_ACK rather than as the device's
        /// code.
        /// </summary>
        public int factory_setting(byte dev_id,CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            int rv_len;
            return optFunction(FACTORY_SET, dev_id, inList.ToArray(), inList.Count, null, out rv_len,callBack);
        }
        #endregion
        #region 模式命令行
        /// <summary>
        /// The reply comes back through outData, but the read thread does not record it in
        /// dictionary_cmd_rev.
        /// </summary>
        public int upload_cmd_data(byte dev_id, byte[] outData, out int outLen, CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            return optFunction(UPLOAD_CMD_DATA, dev_id, inList.ToArray(), inList.Count, outData, out outLen, callBack);
        }

        /// <summary>
        /// The payload is warning_tone, search_mode and rf_reset_time. outData receives the reply
        /// payload.
        /// </summary>
        public int get_card_uid(byte dev_id, byte search_mode, byte rf_reset_time, byte[] outData, out int outLen,CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.Add(search_mode);
            inList.Add(rf_reset_time);
            return optFunction(GET_CARD_UID, dev_id, inList.ToArray(), inList.Count, outData, out outLen, callBack);
        }

        /// <summary>
        /// The payload is warning_tone, search_mode, auth_mode and data_addr. cardData must hold
        /// the whole reply payload.
        /// </summary>
        public int read_m1_data(byte dev_id, byte search_mode, byte auth_mode, byte data_addr, byte[] cardData, out int data_len,CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.Add(search_mode);
            inList.Add(auth_mode);
            inList.Add(data_addr);
            return optFunction(READ_M1_DATA, dev_id, inList.ToArray(), inList.Count, cardData, out data_len, callBack);
        }
        /// <summary>
        /// Sends the same four leading bytes as read_m1_data, followed by write_data. With null
        /// outData only the status is returned, and an error frame gives ERR_ACK.
        /// </summary>
        public int write_m1_data(byte dev_id, byte search_mode, byte auth_mode, byte data_addr, byte[] write_data,CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.Add(search_mode);
            inList.Add(auth_mode);
            inList.Add(data_addr);
            inList.AddRange(write_data);
            int outLen;
            return optFunction(WRITE_M1_DATA, dev_id, inList.ToArray(), inList.Count, null, out outLen, callBack);
        }

        /// <summary>
        /// Sends the same four leading bytes, with sector_addr in the address slot, followed by
        /// key.
        /// </summary>
        public int sector_encrypt(byte dev_id, byte search_mode, byte auth_mode, byte sector_addr, byte[] key, CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.Add(search_mode);
            inList.Add(auth_mode);
            inList.Add(sector_addr);
            inList.AddRange(key);
            int outLen;
            return optFunction(SECTOR_ENCRYPT, dev_id, inList.ToArray(), inList.Count, null, out outLen, callBack);
        }

        /// <summary>
        /// The three e-wallet value calls share this layout: warning_tone, search_mode, auth_mode,
        /// data_addr, then the value bytes. balance receives the reply payload and balanceLen its
        /// length.
        /// </summary>
        public int init_e_wallet(byte dev_id, byte search_mode, byte auth_mode, byte data_addr, byte[] init_val, byte[] balance, out int balanceLen,  CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.Add(search_mode);
            inList.Add(auth_mode);
            inList.Add(data_addr);
            inList.AddRange(init_val);
            return optFunction(INIT_E_WALLET, dev_id, inList.ToArray(), inList.Count, balance, out balanceLen, callBack);
        }
        /// <summary>
        /// Same layout as init_e_wallet, with cut_val as the value bytes.
        /// </summary>
        public int withhold_e_wallet(byte dev_id, byte search_mode, byte auth_mode, byte data_addr, byte[] cut_val, byte[] balance, out int balanceLen,  CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.Add(search_mode);
            inList.Add(auth_mode);
            inList.Add(data_addr);
            inList.AddRange(cut_val);
            return optFunction(WITHHOLD_E_WALLET, dev_id, inList.ToArray(), inList.Count, balance, out balanceLen, callBack);
        }

        /// <summary>
        /// Same layout as init_e_wallet, with top_up_val as the value bytes.
        /// </summary>
        public int top_up_e_wallet(byte dev_id, byte search_mode, byte auth_mode, byte data_addr, byte[] top_up_val, byte[] balance, out int balanceLen,  CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.Add(search_mode);
            inList.Add(auth_mode);
            inList.Add(data_addr);
            inList.AddRange(top_up_val);
            return optFunction(TOP_UP_E_WALLET, dev_id, inList.ToArray(), inList.Count, balance, out balanceLen, callBack);
        }
        /// <summary>
        /// Sends only the four leading bytes, with no value bytes.
        /// </summary>
        public int get_e_balance(byte dev_id, byte search_mode, byte auth_mode, byte data_addr, byte[] balance, out int balanceLen,  CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.Add(search_mode);
            inList.Add(auth_mode);
            inList.Add(data_addr);
            return optFunction(E_WALLET_BALANCE, dev_id, inList.ToArray(), inList.Count, balance, out balanceLen,  callBack);
        }

        /// <summary>
        /// Sends the new rate code to the device. This method does not change the host port's
        /// BaudRate.
        /// </summary>
        public int setUARTBaudRate(byte addr, byte ucRates,  CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.Add(ucRates);
            int outLen;
            byte[] outData = new byte[5];
            return optFunction(SET_UR_BAUDRATE, addr, inList.ToArray(), inList.Count, outData, out outLen, callBack);
        }
        public int read_ultralight(byte dev_id, byte page_addr,  CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.Add(page_addr);
            int rv_len;
            // outData is null, so the reply payload reaches the caller only through the callback's
            // hex dump and dictionary_cmd_rev.
            return optFunction(READ_ULTRALIGHT, dev_id, inList.ToArray(), inList.Count, null, out rv_len,  callBack);
        }
        /// <summary>
        /// The payload is warning_tone, page_addr and one data byte.
        /// </summary>
        public int write_ultralight(byte dev_id, byte page_addr, byte data,  CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.Add(page_addr);
            inList.Add(data);

            int rv_len;
            return optFunction(WRITE_ULTRALIGHT, dev_id, inList.ToArray(), inList.Count, null, out rv_len,  callBack);
        }


        public int cpu_rats(byte dev_id,  CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            int outLen=0;

            // As with read_ultralight, the reply payload is available only through the callback
            // and dictionary_cmd_rev.
            return optFunction(CPU_RATS, dev_id, inList.ToArray(), inList.Count, null, out outLen, callBack);
        }

        /// <summary>
        /// The payload is warning_tone followed by the APDU bytes, so the APDU must be at most 593
        /// bytes to fit BUFFER_SIZE.
        /// </summary>
        public int cpu_apdu(byte dev_id, byte[] apdu_cmd, CallbackDelegate callBack)
        {
            List<byte> inList = new List<byte>();
            inList.Add(warning_tone);
            inList.AddRange(apdu_cmd);
            int outLen = 0;
            return optFunction(CPU_APDU, dev_id, inList.ToArray(), inList.Count, null, out outLen, callBack);

        }
        #endregion
    }
}
