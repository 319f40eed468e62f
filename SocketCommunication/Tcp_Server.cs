/*
 * Listens on a TCP port and keeps one entry per connected client in a concurrent dictionary keyed
 * by the remote "ip:port" text. StartListen binds the socket and starts a background thread
 * running Accept_Socket, which blocks in Accept and starts one ReceiveMsg thread per client. Each
 * reader registers its socket, raises AcceptData with a fresh copy of every chunk, and removes its
 * entry when the client closes or reads keep failing. bolSendData finds a client by the same key,
 * and CloseSocket with an empty string sets bolExit, which ends the loops. A second accept path,
 * AcceptSocket with AcceptCallback and ReceiveCallback, uses BeginAccept/BeginReceive and the
 * static allDone event.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SocketCommunication
{
    public class Tcp_Server
    {
        /// <summary>
        /// Status values raised here are 1 when a client connects and -1 for errors. ListenPort is
        /// this server's listening port, so one handler can serve several servers.
        /// </summary>
        public delegate void MessageStatuHandler(string sIpAdress, int iStatu, String sMessage,int ListenPort);
        /// <summary>
        /// Raised with status 2; packData is a new array holding exactly datalen bytes.
        /// </summary>
        public delegate void AcceptDataHandler(string sIpAdress, int iStatu, byte[] packData, int datalen,int ListenPort);
        /// <summary>
        /// 监听是否就绪
        /// </summary>
        private bool bolStartServiceOK;
        /// <summary>
        /// 监测的点发生变化
        /// </summary>
        public event MessageStatuHandler MessageStatu;
        /// <summary>
        /// 服务器收到来自长连接的客户端的数据
        /// </summary>
        public event AcceptDataHandler AcceptData;

        /// <summary>
        /// The bind address: an empty string means all local interfaces.
        /// </summary>
        private string sLocalIp = ""; //监测的本机IP
        private int iLocalPort;       //监测的端口号  
        private Socket myserversocket; //监听的Socket

        /// <summary>
        /// This event is static and shared by every Tcp_Server instance. It is used only by the
        /// AcceptSocket/AcceptCallback pair.
        /// </summary>
        public static ManualResetEvent allDone = new ManualResetEvent(false);
        /// <summary>
        /// Set false by StartListen and true by CloseSocket(""); the accept and read loops run only
        /// while it is false.
        /// </summary>
        private bool bolExit;
        /// <summary>
        /// 接收的数据缓存区最大值
        /// </summary>
        public int ReceiveBufferSize { get; set; }

        /// <summary>
        /// A value of 0 or less means the socket default is taken in StartListen.
        /// </summary>
        public int SendBufferSize { get; set; }

        /// <summary>
        /// Set to 6291456 in the constructor, which is 6 × 1024 × 1024 bytes.
        /// </summary>
        public int MaxTempBufferSize { get; set; }

        /// <summary>
        /// Key is the client's remote "ip:port". The dictionary is concurrent because reader
        /// threads and caller threads add, read and remove entries at the same time.
        /// </summary>
        private ConcurrentDictionary<string, ClientSocketInfo> SocketClientList;

        /// <summary>
        /// 构造函数
        /// </summary>
        public Tcp_Server()
        {
            // Zero buffer sizes mean the listening socket's defaults are used.
            ReceiveBufferSize = 0;
            SendBufferSize = 0;
            this.MaxTempBufferSize = 6291456;
            SocketClientList = new ConcurrentDictionary<string, ClientSocketInfo>();
        }

        /// <summary>
        /// 获取本地IP地址
        /// </summary>
        /// <returns></returns>
        public string getLocalip()
        {
            // Returns the last IPv4 address in the host's DNS entries, or loopback if there is
            // none.
            string LocalIP = "127.0.0.1";
            foreach (IPAddress _IPAddress in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (_IPAddress.AddressFamily.ToString() == "InterNetwork")
                {
                    LocalIP = _IPAddress.ToString();
                }
            }
            return LocalIP;
        }

        #region 启动监听端口服务
        /// <summary>
        /// 启动监听端口服务
        /// </summary>
        /// <param name="iPort"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public bool StartListen(int iPort, out string ErrMsg,int backLog = 10)
        {
            // Binds to one host address, not to all interfaces; pass an empty string to the other
            // overload to listen on every interface.
            sLocalIp = getLocalip();
            return StartListen(sLocalIp, iPort, out ErrMsg, backLog);
        }
        /// <summary>
        /// 启动监听端口服务，用于监听
        /// </summary>
        /// <param name="iPort"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public bool StartListen(String sListenIp,int iPort, out string ErrMsg, int backLog = 10)
        {
            bool flag = false ;
            ErrMsg = "";
            // A second call while listening returns true with an empty ErrMsg and ignores the new
            // address and port.
            if (bolStartServiceOK == true) return true;
            this.sLocalIp = sListenIp;
            try
            {
                iLocalPort = iPort;
                // Set before the bind so a concurrent second call returns early; the catch clears
                // it again on failure.
                bolStartServiceOK = true;
                bolExit = false;
                IPAddress ip;
                if(sLocalIp.Length == 0)
                    ip = IPAddress.Any;
                else
                    ip = IPAddress.Parse(sLocalIp);
                IPEndPoint ipe = new IPEndPoint(ip, iLocalPort);
				//调用构造函数Socket(AddressFamily, SocketType, ProtocolType)，创建一个Socket(套接字)对象
				//参数：AddressFamily:指定Socket使用的寻址方案,套接字要使用的地址族
				//SocketType:基类无验证状态、面向连接的流套接字，支持一对一的连接;且此类为流指定数据流 Stream:
				//ProtocolType:指定一个（传输控制协议，它是各种 Internet 和 Intranet 协议的支柱）Tcp作为此Socket(套接字)的协议
                myserversocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // A positive property is applied to the listening socket; otherwise the property
                // takes the socket's default, so the BeginReceive path never gets a zero-length
                // buffer.
                if (this.ReceiveBufferSize > 0)
                {
                    myserversocket.ReceiveBufferSize = this.ReceiveBufferSize;
                }
                else
                {
                    this.ReceiveBufferSize = myserversocket.ReceiveBufferSize;

                }
                if (this.SendBufferSize > 0)
                {
                    myserversocket.SendBufferSize = this.SendBufferSize;
                }
                else
                {
                    this.SendBufferSize = myserversocket.SendBufferSize;

                }
                //参数ipe为IPEndPoint 类的一个实例;它表示将产生监听的IP地址和端口号
                myserversocket.Bind(ipe);
                //使监听器准确的进入监听状态
                myserversocket.Listen(backLog);
                //开启线程监听IP
                Thread threadAccept = new Thread(new ParameterizedThreadStart(Accept_Socket));
                //设置为后台线程
                threadAccept.IsBackground = true;
                // The thread receives the listener it serves, so Accept_Socket can tell whether
                // its socket is still myserversocket.
                threadAccept.Start(myserversocket);
                flag = true;
            }
            catch (Exception e)
            {
                bolStartServiceOK = false;
                ErrMsg = e.Message;
                // Closes the listener after a failed bind or listen so the port is not held.
                if (myserversocket != null) myserversocket.Close();
            }
            return flag;
        }


        /// <summary>
        /// Starts one BeginAccept at a time and blocks until AcceptCallback sets allDone. Because
        /// allDone is static, a callback in any instance also releases a wait in another.
        /// </summary>
        private void AcceptSocket(Object obj)
        {
            Socket listener = obj as Socket;
            while (!this.bolExit)
            {
                allDone.Reset();
                listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);
                allDone.WaitOne();
            }
        }

        /// <summary>
        /// Finishes an accept: turns on keep-alive, replaces any entry with the same key, registers
        /// the client and starts its first asynchronous read.
        /// </summary>
        void AcceptCallback(IAsyncResult iar)
        {
            Socket handle = (Socket)iar.AsyncState;
            Socket svSocket = handle.EndAccept(iar);


            //添加TCP保活机制
            // Same 12-byte keep-alive layout as the client: enabled, 15000 ms idle, 15000 ms
            // interval.
            byte[] inOptionValues = new byte[sizeof(uint) * 3];
            BitConverter.GetBytes((uint)1).CopyTo(inOptionValues, 0);
            BitConverter.GetBytes((uint)15000).CopyTo(inOptionValues, sizeof(uint));//如果在15000ms内无数据，则开始发送keepalive  
            BitConverter.GetBytes((uint)15000).CopyTo(inOptionValues, sizeof(uint) * 2);//并每隔15000ms发送一次keepalive 
            svSocket.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);

            string sIpAdress = svSocket.RemoteEndPoint.ToString();
            // Closes and removes any earlier entry with the same "ip:port" key, so the new socket
            // takes its place.
            this.CloseSocket(sIpAdress);

            if (!SocketClientList.ContainsKey(sIpAdress))
            {
                //如果连接没有关闭则尝试加入到链接缓存队列
                if (SocketClientList.TryAdd(sIpAdress, new ClientSocketInfo(svSocket, ReceiveBufferSize)))
                {
                    //报告状态
                    if (MessageStatu != null)
                        MessageStatu(sIpAdress, 1, "",this.iLocalPort);
                    // The entry itself is the async state, so ReceiveCallback gets the socket,
                    // buffer and key without a lookup.
                    SocketClientList[sIpAdress].client.BeginReceive(SocketClientList[sIpAdress].buffer, 0, SocketClientList[sIpAdress].BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), SocketClientList[sIpAdress]);
                }
                else
                {
                    svSocket.Close();
                }
            }
            // Releases AcceptSocket so it starts the next BeginAccept.
            allDone.Set();//通知主线程可以继续监听
        }
        //接收信息回调函数
        void ReceiveCallback(IAsyncResult ar)
        {

            // The key starts empty so the catch can still run if the state cast fails.
            string sIpAdress="";
            StringBuilder sBuilder = new StringBuilder();
            try
            {
                ClientSocketInfo ClientInfo = (ClientSocketInfo)ar.AsyncState;
                sIpAdress = ClientInfo.sIpAddress;
                int result = ClientInfo.client.EndReceive(ar);
                if (result > 0)
                {
                    // A fresh array is handed to AcceptData because the entry's buffer is reused
                    // by the next BeginReceive. The same bytes go into sBuilder as hex, e.g. 0x0A
                    // and 0xFF become "0aff", for the error text.
                    byte[] b = new byte[result];
                    for (int i = 0; i < result; i++)
                    {
                        b[i] = ClientInfo.buffer[i];
                        sBuilder.Append(ClientInfo.buffer[i].ToString("x2"));
                    }
                     
                    this.AcceptData(sIpAdress, 2, b, b.Length,this.iLocalPort);
                    
                }
                // Starts the next read, so each client always has one pending receive.
                ClientInfo.client.BeginReceive(ClientInfo.buffer, 0, ClientInfo.BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), ClientInfo);
            }
            catch (Exception e)
            {
                // On any failure the client is closed and removed, and the report includes the hex
                // of the bytes copied before the failure.
                this.CloseSocket(sIpAdress);
                //报告状态
                if (MessageStatu != null)
                    MessageStatu(sIpAdress, -1, "ReceiveCallback接收出错：" + e.Message + ",数据=" + sBuilder.ToString(), iLocalPort);
            }
        }
        #endregion

        #region 接收信息
        /// <summary>
        /// Blocking accept loop started by StartListen; each accepted client gets its own
        /// background ReceiveMsg thread.
        /// </summary>
        void Accept_Socket(object o)
        {
            Socket socketwatch = o as Socket;

            Console.WriteLine("Listen:" + socketwatch.LocalEndPoint.ToString());
            while (!bolExit)
            {
                try
                {
                    // Blocks until a client connects. CloseSocket("") closes the listener, which
                    // makes Accept throw with bolExit already true, so the loop ends without a
                    // report.
                    Socket socketsend = socketwatch.Accept();
                    Thread threadclient = new Thread(new ParameterizedThreadStart(ReceiveMsg));
                    //设置为后台线程，当所有前台线程关闭时，改线程才会关闭
                    threadclient.IsBackground = true;
                    threadclient.Start(socketsend);
                } catch(Exception e)
                {
                    // Any accept failure ends the loop. Unless CloseSocket("") stopped it, the
                    // failure is reported and the listener closed, so StartListen can start again.
                    if (!bolExit && socketwatch == myserversocket)
                    {
                        bolStartServiceOK = false;
                        socketwatch.Close();
                        if (MessageStatu != null)
                            MessageStatu(sLocalIp + ":" + iLocalPort, -1, "Accept_Socket接收出错：" + e.Message, iLocalPort);
                    }
                    break;
                }
            }
        }

        //接收客户端发来的消息
        void ReceiveMsg(object o)
        {
            Socket _acceptedsocket = o as Socket;
            // The remote "ip:port" is this client's key for events, sends and closing.
            string sIpAdress = _acceptedsocket.RemoteEndPoint.ToString();
            
            // Drops any earlier entry with the same key before registering this socket.
            this.CloseSocket(sIpAdress);
            // Reads use 8 × 1024 = 8192-byte arrays, not ReceiveBufferSize.
            int buffsize = 8*1024;
            if (!SocketClientList.ContainsKey(sIpAdress))
            {
                // If another thread has registered the same key in between, this socket is closed
                // and no reader runs.
                if (!SocketClientList.TryAdd(sIpAdress, new ClientSocketInfo(_acceptedsocket, buffsize)))
                {
                    _acceptedsocket.Close();
                    return ;
                }
            }

            byte[] buffer = new byte[buffsize];//数据字节数组

            List<byte> receivedata = new List<byte>();
            if (MessageStatu != null)
                MessageStatu(sIpAdress, 1, "", iLocalPort);

            Int32 result = 0;
            int getcount = 0;
            while (!this.bolExit)
            {
                try
                {
                    buffer= new byte[buffsize];//数据字节数组
                    // Blocks until data arrives and returns at most 8192 bytes; 0 means the client
                    // closed its side.
                    result = _acceptedsocket.Receive(buffer);
                    receivedata.Clear();
                    // The failure counter resets after each Receive that returns, so only
                    // consecutive exceptions count.
                    getcount = 0;
                    if (result > 0)
                    {
                        //把数据压入receivedata
                        for (int i = 0; i < result; i++)
                            receivedata.Add(buffer[i]);
                        //调用事件处理，传入的数发送方的Socket和接收来的数据(结构是byte[]的一位数组)
                        if (AcceptData != null)
                            AcceptData(sIpAdress, 2,receivedata.ToArray(),receivedata.Count,iLocalPort);
                    }
                    else
                    {
                        //需要对客户端已经关闭的情况进行缓存清除
                        this.CloseSocket(sIpAdress);
                        //报告消息
                        if (MessageStatu != null)
                            MessageStatu(sIpAdress, -1, "ReceiveMsg接收出错：长度为零。", iLocalPort);
                        //退出循环
                        break;
                    }
 
                }
                catch (Exception e)
                {
                    // getcount > 3 means the fourth exception in a row ends the loop; three in a
                    // row are tolerated. A loop ended by bolExit exits at the next condition
                    // check.
                    getcount++;
                    if(getcount>3)//连续接收3次均出错则退出
                    {
                        //需要对客户端已经关闭的情况进行缓存清除
                        this.CloseSocket(sIpAdress);
                        //报告消息
                        if (MessageStatu != null)
                            MessageStatu(sIpAdress, -1, "ReceiveMsg接收出错[" + getcount + "]：" + e.Message, iLocalPort);
                        break;
                            
                    }
                }
            }
            // A client still registered when the loop ends, for example one accepted as the
            // server stopped, is closed and removed.
            this.CloseSocket(sIpAdress);
        }
        #endregion

        #region  以下功能是处理套接字数据类型处理

        /// <summary>
        /// 将byte数组转为字符型
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private string byteToStr(byte[] data,int len)
        {
            // Decodes the first len bytes as UTF-8; returns "" when len is 0 or less or decoding
            // throws.
            string str = "";
            try
            {
                if (len > 0)
                    str = Encoding.UTF8.GetString(data, 0, len);
            }
            catch (Exception) { }
            return str;
        }
        #endregion

        #region 关闭连接
        /// <summary>
        /// 当参数sIpAddress为空字符串时将断开所有连接
        /// </summary>
        /// <param name="sIpAddress"></param>
        public void CloseSocket(string sIpAddress)
        {
            // An empty address closes every client and the listening socket and sets bolExit,
            // which stops the accept and read loops.
            if(sIpAddress == string.Empty)
            {
                // Setting bolExit first means that when the listener and clients are closed below,
                // the loops see it and end without reporting errors.
                this.bolExit = true;
                this.bolStartServiceOK = false;
                if (myserversocket != null) myserversocket.Close();
                 
                // Iterates over a snapshot of the keys because reader threads remove entries
                // during the loop. Entries are closed here but not removed; each ReceiveMsg thread
                // removes its own when its loop ends.
                foreach (string sIP in SocketClientList.Keys.ToArray())
                {
                    try
                    {
                        if (SocketClientList.ContainsKey(sIP))
                        {
                            SocketClientList[sIP].client.Close();
                            SocketClientList[sIP].client.Dispose();
                        }
                    }
                    catch (Exception) { }
                }
            }
            else
            {
                if(SocketClientList.ContainsKey(sIpAddress))
                {
                    try
                    {
                        SocketClientList[sIpAddress].client.Close();
                        SocketClientList[sIpAddress].client.Dispose();
                        ClientSocketInfo cSocket;
                        SocketClientList.TryRemove(sIpAddress, out cSocket);
                    }
                    catch (Exception) { }
                }
            }
        }
        #endregion

        #region 发送信息
        /// <summary>
        /// 发送数据(byte类型)
        /// </summary>
        /// <param name="sendBytes"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public bool bolSendData(string sIpAddress, byte[] sendBytes, out string ErrMsg)
        {
            // Fails with "服务尚未启动!" when the server is not listening, and with "连接已关闭!" when no
            // client has this key.
            bool flag = false;
            ErrMsg = "";
            if (this.bolStartServiceOK)
            {
                try
                {
                    if (SocketClientList.ContainsKey(sIpAddress))
                    {
                        // Sends to the one client registered under this key; the key must be the
                        // exact "ip:port" text reported in events.
                        SocketClientList[sIpAddress].client.Send(sendBytes, sendBytes.Length, SocketFlags.None);
                        flag = true;
                    }
                    else
                    {
                        ErrMsg = "连接已关闭!";
                    }
                }
                catch (Exception e)
                {
                    // A failed send reports -1 and removes the client, so later sends to that key
                    // fail with the not-connected message.
                    ErrMsg = "send error:" + e.Message;
                    if (MessageStatu != null)
                        MessageStatu(sIpAddress, -1, "发送出错：" + e.Message, iLocalPort);
                    CloseSocket(sIpAddress);
                }

            }
            else
                ErrMsg = "服务尚未启动!";
            return flag;
        }
        /// <summary>
        /// 发送数据(string类型)
        /// </summary>
        /// <param name="sendMsg"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public bool bolSendData(string sIpAddress, string sendMsg, out  string ErrMsg)
        {
            // The text is encoded with Encoding.Default, so the client must decode it with the
            // same encoding.
            return bolSendData(sIpAddress, Encoding.Default.GetBytes(sendMsg), out ErrMsg);
        }
        #endregion
    }

    /// <summary>
    /// 链路信息
    /// </summary>
    class ClientSocketInfo
    {
        /// <summary>
        /// The accepted socket for this client.
        /// </summary>
        public Socket client { get; set; }

        /// <summary>
        /// Receive area for the BeginReceive path, reused by every read.
        /// </summary>
        public byte[] buffer { get; set; }

        /// <summary>
        /// Length of buffer and the maximum bytes one BeginReceive may return.
        /// </summary>
        public int BufferSize { get; set; }

        /// <summary>
        /// Captured at construction, so it matches the dictionary key made from the same
        /// RemoteEndPoint text.
        /// </summary>
        public string sIpAddress{get;set;}

        public ClientSocketInfo(Socket client, int BufferSize)
        {
            this.client = client;
            this.BufferSize = BufferSize;
            // The buffer is sized from the constructor argument: ReceiveBufferSize on the
            // BeginReceive path, 8192 in ReceiveMsg.
            buffer = new byte[BufferSize];
            sIpAddress = client.RemoteEndPoint.ToString();
        }

    }

}
