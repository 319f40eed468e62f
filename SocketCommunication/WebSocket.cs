/*
 * Runs a minimal WebSocket server over raw TCP sockets. StartListen binds a listening socket and
 * starts a background accept thread, and each accepted client then gets its own background thread
 * in ReceiveMsg. That thread answers the first read with the handshake response, then cuts the
 * byte stream into frames, unmasks them with bolAnalyticData and joins fragments into messages.
 * Callers learn of connections, errors and messages through the MessageStatu and AcceptData
 * events, and reply with bolSendData, which frames data through sendPackData. Open clients are
 * shared between threads in SocketClientList, keyed by the remote "ip:port" string that
 * CloseSocket and bolSendData take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Concurrent;

namespace SocketCommunication
{
    /// <summary>
    /// 两种事件(异常和发消息 事件), 两类方法(发消息  start封包解包算法 sendPackData,
    /// </summary>
    public class WebSocket
    {
        #region private data 
        /// <summary>
        /// Set before the socket is bound and cleared again if binding fails; while true, a second
        /// StartListen returns at once and bolSendData is allowed to send.
        /// </summary>
        private Boolean bolStartServiceOK = false;//指示服务器StartListen是否开启
        /// <summary>
        /// Passed as the last argument of every MessageStatu and AcceptData call, so handlers can
        /// tell which listener raised them.
        /// </summary>
        private int iLocalPort;//指示监听端口
        private ConcurrentDictionary<string, ClientSocketInfo> SocketClientList;//保存收到连接的客户端Socket列表
        /// <summary>
        /// An empty value makes StartListen bind to IPAddress.Any.
        /// </summary>
        private string sLocalIp="";//指示监听端口IP
        #endregion

        #region public data 
        /// <summary>
        /// iStatu is 2 for a complete received message; packData holds the unmasked, joined payload
        /// and datalen its length.
        /// </summary>
        public delegate void AcceptDataHandler(string sIpAdress, int iStatu, Byte[] packData, int datalen, int ListenPort);//声明处理接收数据事件的委托
        /// <summary>
        /// iStatu is 1 when a client has connected and -1 when its connection ended, with sMessage
        /// giving the reason.
        /// </summary>
        public delegate void MessageStatuHandler(string sIpAdress, int iStatu, string sMessage, int ListenPort);//声明处理消息状态的委托

        /// <summary>
        /// 声明为事件
        /// </summary>
        public event AcceptDataHandler AcceptData;
        /// <summary>
        /// 声明为事件
        /// </summary>
        public event MessageStatuHandler MessageStatu;
        /// <summary>
        /// 接收消息缓存大小,小于或等于0使用windows系统默认
        /// </summary>
        public int ReceiveBufferSize { get; set; }
        /// <summary>
        /// 发送缓存大小,小于或等于0使用windows系统默认
        /// </summary>
        public int SendBufferSize { get; set; }
        /// <summary>
        /// 数据包最大临时缓存大小,复杂数据128KB太小了
        /// </summary>
        public int MaxTempBufferSize { get; set; }
        #endregion

        //构造函数
        public WebSocket()
        {
            // Zero or less means the socket's own default is read back in StartListen and stored
            // here, so ReceiveMsg sizes its buffer from a real value.
            this.ReceiveBufferSize = 0;
            this.SendBufferSize = 0;
            this.MaxTempBufferSize = 6 * 1024 * 1024;//最高支持6MB BASE64文件
            // A concurrent dictionary because the accept thread, every client thread and outside
            // senders all read and change it.
            this.SocketClientList = new ConcurrentDictionary<string, ClientSocketInfo>();
        }

        /// <summary>
        /// 设置默认本地监听IP及端口
        /// </summary>
        /// <param name="iPort">监听端口</param>
        /// <param name="ErrMsg">错误消息</param>
        /// <param name="backLog">最大等待连接数</param>
        /// <returns>成功返回 TRUE</returns>
        public bool StartListen(int iPort, out string ErrMsg, int backLog = 10)
        {
            //自动获取本机IP
            foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                // Keeps the last IPv4 address the host name resolves to; if there is none,
                // sLocalIp keeps its earlier value, which is empty at first and so later means
                // IPAddress.Any.
                if (address.AddressFamily == AddressFamily.InterNetwork) { this.sLocalIp = address.ToString(); }
            }
            return StartListen(this.sLocalIp, iPort, out ErrMsg, backLog);
        }

        /// <summary>
        /// 设置监听端口
        /// </summary>
        /// <param name="sListenIp">监听IP地址,不指定时取任何IP地址</param>
        /// <param name="iPort">监听端口</param>
        /// <param name="ErrMsg">返回错误消息</param>
        /// <param name="backLog">最大等待连接数</param>
        /// <returns></returns>
        public bool StartListen(string sListenIp, int iPort, out string ErrMsg, int backLog = 10)
        {
            Boolean bolReturn = false;
            ErrMsg = "";
            Socket ServerSocket = null;
            // A second call while running reports success without touching the existing listener,
            // and ErrMsg stays empty.
            if (bolStartServiceOK) { return true; }//如果是已经启动了的,则返回
            try
            {
                //重置参数,并启动一个线程去侦听客户端连接事件
                this.sLocalIp = sListenIp;
                this.iLocalPort = iPort;

                // Marked started before binding; the catch block puts it back to false so a failed
                // start can be retried.
                bolStartServiceOK = true;

                IPAddress localAddr;
                if (this.sLocalIp.Length == 0)
                {
                    localAddr = IPAddress.Any;
                }
                else
                {
                    // Throws FormatException for a malformed address, which the catch turns into
                    // ErrMsg and a false result.
                    localAddr = IPAddress.Parse(this.sLocalIp);
                }
                IPEndPoint ipEndPoint = new IPEndPoint(localAddr, this.iLocalPort);//指定服务器侦听ip和端口

                /*创建服务器Socket*/
                ServerSocket = new Socket(ipEndPoint.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                // A configured size is pushed onto the socket; otherwise the socket's default is
                // copied back into the property for later use by ReceiveMsg.
                if (this.ReceiveBufferSize > 0)
                    ServerSocket.ReceiveBufferSize = this.ReceiveBufferSize;
                else
                    this.ReceiveBufferSize = ServerSocket.ReceiveBufferSize;
                if (this.SendBufferSize > 0)
                    ServerSocket.SendBufferSize = this.SendBufferSize;
                else
                    this.SendBufferSize = ServerSocket.SendBufferSize;

                /*侦听*/
                ServerSocket.Bind(ipEndPoint);
                // backLog caps how many connections may wait in the queue before Accept takes
                // them.
                ServerSocket.Listen(backLog);
                /*设置线程用于侦听客户端连接*/
                Thread thrAccept = new Thread(new ParameterizedThreadStart(Accept_Socket));
                // A background thread does not keep the process alive, so the listener stops when
                // the application exits.
                thrAccept.IsBackground = true;
                thrAccept.Start(ServerSocket);//通过线程去处理方法接受客起端连接.
                bolReturn = true;
            }
            catch (Exception ex)
            {
                bolStartServiceOK = false;
                ErrMsg = ex.Message;
                // Releases the socket if it was created but Bind or Listen failed, so the port is
                // not held.
                if (ServerSocket != null) ServerSocket.Close();
            }
            return bolReturn;
        }

        /// <summary>
        /// 接受连接线程方法
        /// </summary>
        /// <param name="o"></param>
        private void Accept_Socket(object o)
        {
            /* 将接收参数转换成Socket */
            Socket SerSocket = o as Socket;
            // Accept blocks until a client connects; this thread owns the listening socket from
            // here on.
            Console.WriteLine("Listen:"+SerSocket.LocalEndPoint.ToString());
            while (true)
            {
                try
                {
                    /*发生异常则退出侦听线程;正常情况永远不退出*/
                    Socket sk = SerSocket.Accept();
                    // Assigned on the listening socket SerSocket, not on the accepted socket sk.
                    SerSocket.ReceiveBufferSize = this.ReceiveBufferSize;
                    /*在另外一个后台线程 发送或接受该Socket的消息*/
                    Thread thrRecMsg = new Thread(new ParameterizedThreadStart(ReceiveMsg));
                    thrRecMsg.IsBackground = true;
                    // One background thread per connection, so a slow client blocks only its own
                    // receive loop.
                    thrRecMsg.Start(sk);
                }
                catch (Exception)
                {
                    // Any Accept failure, such as the listening socket being closed, ends the
                    // accept thread for good; no further clients are accepted.
                    break;
                }
            }
        }

        /// <summary>
        /// 一个客户端一个线程接收和发送消息
        /// </summary>
        /// <param name="o"></param>
        private void ReceiveMsg(object o)
        {
            /* 将接收参数转换成Socket*/
            Socket clientSocket = o as Socket;
            // The remote "ip:port" string becomes the client's key for the dictionary, the events
            // and CloseSocket.
            string sIpAdress = clientSocket.RemoteEndPoint.ToString();
            // Closes and removes any earlier entry under the same key before the new socket is
            // registered.
            CloseSocket(sIpAdress);
            // The socket is closed and the thread ends if the key is already present or the add
            // fails, so each key maps to a single open socket.
            if (!SocketClientList.ContainsKey(sIpAdress) && !SocketClientList.TryAdd(sIpAdress, new ClientSocketInfo(clientSocket, this.ReceiveBufferSize)))
            {
                clientSocket.Close();
                return;
            }
            /*一直接收该Socket发送来消息*/
            Byte[] recvBytes = new byte[this.ReceiveBufferSize];
            if (MessageStatu != null) { MessageStatu(sIpAdress, 1, "", this.iLocalPort); }
            // False until the handshake is answered; the first bytes received are taken as the
            // whole HTTP upgrade request.
            bool bolfirst = false;
            int recByteLength;
            Byte[] resultBytes;
            // TCP may split a frame over several reads or join several in one: bytes wait in
            // frameBytes until a whole frame is there, and a fragmented message's payload waits in
            // messageBytes until its final frame.
            List<byte> frameBytes = new List<byte>();
            List<byte> messageBytes = new List<byte>();
            int frameLength;
            while (true)
            {
                try
                {
                    // Blocks until data arrives; a return of 0 means the client closed the TCP
                    // connection in an orderly way.
                    recByteLength = clientSocket.Receive(recvBytes);
                    if (recByteLength > 0)//说明有进来的消息
                    {
                        //first shake hand
                        if (!bolfirst)
                        {
                            bolfirst = true;
                            // The Sec-WebSocket-Key from the request is turned into the accept
                            // value, and the 101 response is sent before any frame is read.
                            clientSocket.Send(PackHandShakeData(GetSecKeyAccept(recvBytes, recByteLength)));
                            
                                 Console.WriteLine("已经发送握手协议了....");
                        }
                        //has shake hand and connect success
                        else
                        {
                            // Only the bytes actually read are appended; any rest of the buffer is
                            // left over from earlier reads.
                            frameBytes.AddRange(recvBytes.Take(recByteLength));
                            // Takes every complete frame out of the front of frameBytes; a partial
                            // frame stays there until later reads complete it.
                            while ((frameLength = iFrameLength(frameBytes)) > 0)
                            {
                                byte[] frame = frameBytes.GetRange(0, frameLength).ToArray();
                                frameBytes.RemoveRange(0, frameLength);
                                // Frames that bolAnalyticData rejects, such as unmasked ones, are
                                // dropped and the loop goes on with the next frame.
                                if (!bolAnalyticData(frame, frameLength, out resultBytes)) { continue; }
                                // The low four bits of the first header byte are the opcode: 0
                                // continuation, 1 text, 2 binary, 8 close, 9 ping, 10 pong.
                                int opcode = frame[0] & 0x0F;
                                // A ping is answered with a pong and a close with a close, each with
                                // the payload it came with; a pong needs no answer.
                                if (opcode == 0x8 || opcode == 0x9)
                                {
                                    // sendPackData frames the payload as text with FIN set; for
                                    // payloads under 126 bytes it is one 2-byte header, whose
                                    // first byte is then overwritten.
                                    byte[] reply = sendPackData(resultBytes)[0];
                                    // 0x88 is FIN plus close and 0x8A is FIN plus pong, so a ping
                                    // of payload "hi" is answered by the bytes 0x8A 0x02 'h' 'i'.
                                    reply[0] = (byte)(opcode == 0x8 ? 0x88 : 0x8A);
                                    clientSocket.Send(reply);
                                }
                                if (opcode == 0x8)
                                {
                                    if (MessageStatu != null) { MessageStatu(sIpAdress, -1, "客户端已关闭连接。", this.iLocalPort); }
                                    // The close reply has already been sent, so the socket can be
                                    // closed and removed; returning ends this client's thread.
                                    CloseSocket(sIpAdress);
                                    return;
                                }
                                // Text, binary and continuation frames: the message is whole at FIN.
                                if (opcode > 0x2) { continue; }
                                // Continuation payloads are added after the first fragment's
                                // payload in arrival order.
                                messageBytes.AddRange(resultBytes);
                                // FIN is the top bit of the first byte; once it is set,
                                // messageBytes holds the whole message and is cleared for the next
                                // one.
                                if ((frame[0] & 0x80) == 0x80)
                                {
                                    resultBytes = messageBytes.ToArray();
                                    messageBytes.Clear();
                                    // The message is handed over with status 2; the opcode is not
                                    // passed on, so text and binary reach the handler the same
                                    // way.
                                    if (AcceptData != null) { AcceptData(sIpAdress, 2, resultBytes, resultBytes.Length, this.iLocalPort); }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (MessageStatu != null)
                        {
                            MessageStatu(sIpAdress, -1, "接收出错：长度为零。", this.iLocalPort);
                        }
                        // CloseSocket removes the entry, so later bolSendData calls for this key
                        // report the connection as closed.
                        CloseSocket(sIpAdress);
                        break;
                    }
                }
                catch (Exception ex)//客户端如果退出时也会产生异常并退出死循环 just one error
                {
                    // A failed Receive, including one caused by CloseSocket closing this socket
                    // from another thread, ends the loop after one status event.
                    if (MessageStatu != null) { MessageStatu(sIpAdress, -1, "接收出错：" + ex.Message, this.iLocalPort); }
                    CloseSocket(sIpAdress);
                    break;
                }
            }
        }

        /// <summary>
        /// shake hand
        /// </summary>
        /// <param name="secKeyAccept"></param>
        /// <returns></returns>
        private byte[] PackHandShakeData(string secKeyAccept)
        {
            // The response is the status line plus three headers; the empty line added after the
            // accept header ends the HTTP header block.
            var responseBuilder = new StringBuilder();
            responseBuilder.Append("HTTP/1.1 101 Switching Protocols" + "\r\n");
            responseBuilder.Append("Upgrade: websocket" + "\r\n");
            responseBuilder.Append("Connection: Upgrade" + "\r\n");
            responseBuilder.Append("Sec-WebSocket-Accept: " + secKeyAccept + "\r\n" + "\r\n");
            return Encoding.UTF8.GetBytes(responseBuilder.ToString());
        }

        /// <summary>
        /// analytic client data
        /// </summary>
        /// <param name="recBytes"></param>
        /// <param name="recByteLength"></param>
        /// <returns></returns>
        private bool bolAnalyticData(Byte[] recBytes, int recByteLength, out Byte[] resultBytes)
        {
            // A 1-byte placeholder so the out value is set even when the frame is rejected.
            resultBytes = new Byte[1];
            // Needs at least the two header bytes before the mask bit and length can be read.
            if (recByteLength < 2) { return false; }

            //先解析've received bytes'，掩码标志位是不是1; FIN is read by the caller, which joins fragments
            // The mask bit must be set, since client-to-server frames carry a mask. An unmasked
            // frame returns false.
            if ((recBytes[1] & 0x80) != 0x80) { return false; }

            //真正的数据长度，先把数据长度码'datalength' AND 01111111
            //由于是从客户端发向服务端的，所以有mask，如果是服务端向客户端发，后面就不必解码了
            int iDataLength = recBytes[1] & 0x7F;
            // The 4-byte masking key follows the length fields; each payload byte i is XORed with
            // byteMask[i % 4].
            byte[] byteMask = new byte[4];
            Byte[] realDataBytes;

            // Length 126 means a 16-bit big-endian length in bytes 2 and 3, so the header is 2 + 2
            // + 4 mask bytes and the data starts at offset 8.
            if (iDataLength == 126)//126 后面16位才是数据的长度（此处与所成文档不符）
            {
                if (recByteLength < 8) { return false; }
                Array.Copy(recBytes, 4, byteMask, 0, 4);
                iDataLength = recBytes[2] << 8 | recBytes[3];
                // A frame that claims more data than it holds is rejected; for example, a length
                // of 300 needs at least 308 bytes.
                if (iDataLength > recByteLength - 8) { return false; }
                realDataBytes = new Byte[iDataLength];
                Array.Copy(recBytes, 8, realDataBytes, 0, iDataLength);
            }
            else if (iDataLength == 127)//127 后面64位才是数据的长度
            {
                // Length 127 means a 64-bit length in bytes 2 to 9, so the mask sits at 10 to 13
                // and the data starts at 14.
                if (recByteLength < 14) { return false; }
                Array.Copy(recBytes, 10, byteMask, 0, 4);
                byte[] temp = new Byte[8];
                // Copies bytes 9 down to 2 into temp[0] to temp[7], so the big-endian wire length
                // is turned around before BitConverter reads it.
                for (int i = 0; i < 8; i++) { temp[i] = recBytes[9 - i]; }
                ulong len = BitConverter.ToUInt64(temp, 0);
                if (len > (ulong)(recByteLength - 14)) { return false; }

                realDataBytes = new Byte[len];
                for (ulong i = 0; i < len; i++) { realDataBytes[i] = recBytes[i + 14]; }
            }
            else
            {
                // Lengths 0 to 125 are the payload length itself; the mask follows at 2 to 5 and
                // the data starts at 6.
                if (recByteLength < 6 || iDataLength > recByteLength - 6) { return false; }
                Array.Copy(recBytes, 2, byteMask, 0, 4);
                realDataBytes = new Byte[iDataLength];
                Array.Copy(recBytes, 6, realDataBytes, 0, iDataLength);
            }

            // XOR with the same key undoes the client's masking; for example, masked byte 0x35
            // with key byte 0x7D gives 0x48, which is 'H'.
            for (int i = 0; i < realDataBytes.Length; i++) { realDataBytes[i] = (byte)(realDataBytes[i] ^ byteMask[i % 4]); }

            resultBytes = realDataBytes;

            return true;
        }

        /// <summary>
        /// Length of the first frame in the bytes gathered so far, header included, or 0 while the
        /// whole frame has not arrived yet.
        /// </summary>
        private int iFrameLength(List<byte> bytes)
        {
            // Two bytes are needed to know the length form and whether a mask is present.
            if (bytes.Count < 2) { return 0; }
            long len = bytes[1] & 0x7F;
            // A masked frame has 4 key bytes after the length fields, so the header starts at 6
            // bytes instead of 2.
            int head = ((bytes[1] & 0x80) == 0x80) ? 6 : 2;
            if (len == 126)
            {
                // The 16-bit length needs bytes 2 and 3 before the size can be known.
                if (bytes.Count < 4) { return 0; }
                len = bytes[2] << 8 | bytes[3];
                head += 2;
            }
            else if (len == 127)
            {
                if (bytes.Count < 10) { return 0; }
                len = 0;
                // Builds the 64-bit length most significant byte first from bytes 2 to 9.
                for (int i = 2; i < 10; i++) { len = len << 8 | bytes[i]; }
                head += 8;
            }
            // For example, 0x81 0x85 followed by a 4-byte mask and 5 payload bytes gives head 6
            // and len 5, so 11 is returned once 11 bytes are held, and 0 before that.
            return (bytes.Count < head + len) ? 0 : (int)(head + len);
        }

        /// <summary>
        /// cmposite sceret accept...
        /// </summary>
        /// <param name="handShakeBytes"></param>
        /// <param name="bytesLength"></param>
        /// <returns></returns>
        private string GetSecKeyAccept(byte[] handShakeBytes, int bytesLength)
        {
            string handShakeText = Encoding.UTF8.GetString(handShakeBytes, 0, bytesLength);
            string key = string.Empty;
            // Case-sensitive and non-greedy, so group 1 takes everything after the colon up to the
            // first CRLF of that header line.
            Regex r = new Regex("Sec\\-WebSocket\\-Key:(.*?)\\r\\n");
            Match m = r.Match(handShakeText);
            if (m.Groups.Count != 0)
            {
                // Replacing the matched text with "$1" leaves just the header value, and Trim
                // removes the space after the colon.
                key = r.Replace(m.Value, "$1").Trim();
            }
            // The client key joined with the fixed WebSocket GUID is hashed with SHA-1, and the
            // Base64 of that hash is the Sec-WebSocket-Accept value.
            byte[] encryptionString = SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"));
            return Convert.ToBase64String(encryptionString);
        }

        /// <summary>
        /// 琐碎封包
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private byte[] PackData(string message)
        {
            byte[] contentBytes = null;
            byte[] temp = Encoding.UTF8.GetBytes(message);
            // Payloads under 126 bytes fit in the length byte itself; 0x81 is FIN plus the text
            // opcode.
            if (temp.Length < 126)
            {
                contentBytes = new byte[temp.Length + 2];
                contentBytes[0] = 0x81;
                contentBytes[1] = (byte)temp.Length;
                Array.Copy(temp, 0, contentBytes, 2, temp.Length);
            }
            else if (temp.Length < 0xFFFF)
            {
                // Takes lengths from 126 to 65534 in the 126 form; a payload of 65535 bytes or
                // more matches no branch and null is returned.
                contentBytes = new byte[temp.Length + 4];//len<=0xFFFF 2^16-1
                contentBytes[0] = 0x81;
                contentBytes[1] = 126;
                // The 16-bit length is written low byte at index 2 and high byte at index 3.
                contentBytes[2] = (byte)(temp.Length & 0xFF);
                contentBytes[3] = (byte)(temp.Length >> 8 & 0xFF);
                Array.Copy(temp, 0, contentBytes, 4, temp.Length);
            }
            return contentBytes;
        }

        /// <summary>
        /// 分包
        /// </summary>
        /// <param name="temp"></param>
        /// <returns></returns>
        private List<byte[]> PackData(byte[] temp)
        {
            List<byte[]> packDataList = new List<byte[]>();
            int iSo = 0;
            byte[] contentBytes = null;
            if (temp.Length < 126)
            {

                // Short input gives one frame with FIN and the text opcode.
                contentBytes = new byte[temp.Length + 2];
                contentBytes[0] = 0x81;
                contentBytes[1] = (byte)temp.Length;
                Array.Copy(temp, 0, contentBytes, 2, temp.Length);
                packDataList.Add(contentBytes);
            }
            else if (temp.Length < 0xFFFF)
            {
                //126<len<=0xFFFF 2^16-1
                List<byte> byteList = new List<byte>();
                // Four header bytes are held at the front of each frame and filled in when the
                // frame is closed.
                byteList.AddRange(new byte[4]);
                for (int i = 0; i < temp.Length; i++)
                {
                    byteList.Add(temp[i]);
                    // A frame is closed once it holds 126 bytes, 4 of header and 122 of payload,
                    // or at the last input byte; for example, 300 bytes give frames with 122, 122
                    // and 56 payload bytes.
                    if (byteList.Count == 126 || i == temp.Length - 1)
                    {
                        // The first frame gets 0x81; later frames get 0x00, except the last, which
                        // gets 0x80.
                        if (iSo == 0) { byteList[0] = 0x81; } else { byteList[0] = (i == temp.Length - 1) ? (byte)0x80 : (byte)0x00; }
                        byteList[1] = 126;
                        // Payload length is the list count less the 4 header bytes, written low
                        // byte first like the string overload.
                        byteList[2] = (byte)(byteList.Count - 4 & 0xFF);
                        byteList[3] = (byte)(byteList.Count - 4 >> 8 & 0xFF);
                        packDataList.Add(byteList.ToArray());
                        byteList.Clear();
                        byteList.AddRange(new byte[4]);
                        iSo++;
                    }
                }
            }
            // Input of 65535 bytes or more matches neither branch, so the list comes back empty.
            return packDataList;
        }

        /// <summary>
        /// 封包数据，把要发送的数据封包并拆分为最大发送多个包
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="sendMax"></param>
        /// <returns></returns>
        private List<byte[]> sendPackData(byte[] bytes, int sendMax = 65536)
        {
            List<byte[]> list = new List<byte[]>();
            bool bolContinue = true;
            int iLoop = 0;
            int iSended = 0;

            while (bolContinue)
            {
                byte[] buf = null;
                // Chunk iLoop covers bytes [iLoop*sendMax, iLoop*sendMax+sendMax). For example,
                // 150000 bytes with sendMax 65536 give chunks of 65536, 65536 and 18928.
                byte[] ret = bytes.Skip(iLoop * sendMax).Take(sendMax).ToArray();
                // Counts the bytes framed so far; once it reaches bytes.Length, the current chunk
                // is the last one.
                iSended += ret.Length;
                // An empty message still gets its one empty frame.
                if (ret.Length != 0 || iLoop == 0)
                {
                    // True while bytes remain after this chunk; it picks the FIN and opcode bits
                    // below.
                    if (bytes.Length > iSended) { bolContinue = true; } else { bolContinue = false; }//屏蔽这两行表示接受继续发送的返回消息，搜索struct web_sock_opcode查看数据帧详情
                    if (ret.Length < 126)
                    {
                        buf = new byte[ret.Length + 2];
                        // The first frame is always 129, FIN plus text; later short frames are
                        // continuation frames, 0 while more follow and 128 (FIN only) for the
                        // last.
                        buf[0] = (iLoop == 0) ? (byte)129 : (byte)(bolContinue ? 0 : 128);//第一个数据包的数据类型frame type一定是0x81固定的，以后2-126个字符的范围也都是固定的
                        buf[1] = (byte)ret.Length;
                        Array.Copy(ret, 0, buf, 2, ret.Length);
                        // Clearing the flag means a short chunk always ends the loop.
                        bolContinue = false;
                    }
                    else if (ret.Length < 0xFFFF)
                    {
                        buf = new byte[ret.Length + 4];
                        // A single-chunk message gets 129; the first of several gets 1, text
                        // without FIN; middle chunks get 0 and the last one gets 128.
                        if (!bolContinue && iLoop == 0) { buf[0] = 129; } else { buf[0] = (byte)(iLoop == 0 ? 1 : (bolContinue ? 0 : 128)); }
                        buf[1] = 126;
                        // Casting to short keeps the low 16 bits, and on a little-endian host
                        // byteLen[1] is the high byte, so the length goes out most significant
                        // byte first.
                        byte[] byteLen = BitConverter.GetBytes((short)ret.Length);
                        buf[2] = byteLen[1];
                        buf[3] = byteLen[0];
                        Array.Copy(ret, 0, buf, 4, ret.Length);
                    }
                    else if (ret.Length < 0x7FFFFFFFFFFFFFFF)
                    {
                        buf = new byte[ret.Length + 10];
                        if (!bolContinue && iLoop == 0) { buf[0] = 129; } else { buf[0] = (byte)(iLoop == 0 ? 1 : (bolContinue ? 0 : 128)); }
                        buf[1] = 127;
                        // The eight bytes are written in reverse order, so the 64-bit length goes
                        // out most significant byte first on a little-endian host.
                        byte[] byteLen = BitConverter.GetBytes((long)ret.Length);
                        buf[2] = byteLen[7];
                        buf[3] = byteLen[6];
                        buf[4] = byteLen[5];
                        buf[5] = byteLen[4];
                        buf[6] = byteLen[3];
                        buf[7] = byteLen[2];
                        buf[8] = byteLen[1];
                        buf[9] = byteLen[0];
                        Array.Copy(ret, 0, buf, 10, ret.Length);
                    }
                }
                // Only adds to the list; the handlers break out of the loop, and the finally block
                // moves to the next chunk whether or not a break happens.
                try
                {
                    if (buf != null)
                    {
                        list.Add(buf);
                    }
                }
                catch (NullReferenceException) { break; }
                catch (SocketException) { break; }
                catch (ObjectDisposedException) { break; }
                finally { iLoop++; }
            }
            // With 150000 bytes the list holds a 127-form frame with first byte 1, another with 0,
            // and a 126-form frame of 18928 bytes with 128.
            return list;
        }

        /// <summary>
        /// 把收到的数据转成字符
        /// </summary>
        /// <param name="data"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        private string byteToStr(byte[] data, int length)
        {
            // Empty is returned for a length of zero or less and when decoding throws, so callers
            // cannot tell those cases from an empty message.
            string sReturn = "";
            try
            {
                /*数据转换*/
                if (length > 0)
                {
                    // Decodes only the first length bytes, so a reused receive buffer's leftover
                    // bytes are not included.
                    sReturn = Encoding.UTF8.GetString(data, 0, length);
                }
            }
            catch (Exception)//数据转换异常 Format Of int16...
            {
                //接受数据转换异常,数据包不可用,这肯定也跟协议有关
            }
            return sReturn;
        }

        /// <summary>
        /// 关闭客户端Socket
        /// </summary>
        /// <param name="sIpAddress">客户端IP包含端口号(192.168.0.1:800)</param>
        public void CloseSocket(string sIpAddress)
        {
            // An unknown key does nothing; every exception from closing or disposing is swallowed.
            if (SocketClientList.ContainsKey(sIpAddress))
            {
                try
                {
                    // Closing the socket makes the owning ReceiveMsg thread's blocked Receive
                    // throw, which ends that thread.
                    SocketClientList[sIpAddress].client.Close();
                    SocketClientList[sIpAddress].client.Dispose();
                    ClientSocketInfo objClientSocketInfo;
                    // The entry is removed only after Close and Dispose have both returned without
                    // throwing.
                    SocketClientList.TryRemove(sIpAddress, out objClientSocketInfo);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// 指定数据集合发送
        /// </summary>
        /// <param name="sIpAddress"></param>
        /// <param name="sendBytes"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public bool bolSendData(string sIpAddress, byte[] sendBytes, out string ErrMsg)
        {
            // False is returned with ErrMsg set when the server is not started, the key is
            // unknown, or a send throws.
            bool bolReturn = false;
            ErrMsg = "";
            if (bolStartServiceOK)
            {
                try
                {
                    /*发送数据*/
                    if (SocketClientList.ContainsKey(sIpAddress))
                    {
                        // The payload is framed first and the frames are then sent one after
                        // another on the client's socket, so they arrive in order.
                        List<byte[]> listData = sendPackData(sendBytes);
                        for (int i = 0; i < listData.Count; i++)
                        {
                            // The dictionary is looked up again for each frame, so a client
                            // removed partway through raises an exception, which becomes ErrMsg.
                            SocketClientList[sIpAddress].client.Send(listData[i], listData[i].Length, SocketFlags.None);
                        }
                        bolReturn = true;
                    }
                    else
                    {
                        // Also reached when the client has already disconnected and CloseSocket
                        // removed its entry.
                        ErrMsg = "连接已关闭!";
                    }
                }
                catch (Exception ex) { ErrMsg = "send error:" + ex.Message; }
            }
            else
            {
                ErrMsg = "服务尚未启动!";
            }
            return bolReturn;
        }

        /// <summary>
        /// 以字符串形式发送给指定IP
        /// </summary>
        /// <param name="sIpAddress"></param>
        /// <param name="sendMsg"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public bool bolSendData(string sIpAddress, string sendMsg, out string ErrMsg)
        {
            // The string goes out as UTF-8 bytes and is framed like any other byte payload,
            // starting with the text opcode.
            return bolSendData(sIpAddress, Encoding.UTF8.GetBytes(sendMsg), out ErrMsg);
        }
    }
}
