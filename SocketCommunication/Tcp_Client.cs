/*
 * Opens one TCP connection to a server given as an IP address and port, turns on keep-alive, and
 * starts a background thread that reads into a fixed buffer and raises AcceptData for each chunk
 * received. A successful bConnect sets bConnectOK, which the reader thread, bolSendData and
 * DisConnect all share: sends are tried only while it is true, and the reader clears it when a
 * read fails or the peer closes. Read failures and closed connections are reported through
 * MessageStatu with status -1. Buffer sizes set before bConnect are applied to the socket;
 * otherwise the socket's own sizes are copied back into the properties.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
namespace SocketCommunication
{
    public class Tcp_Client
    {
        /// <summary>
        /// In this class MessageStatu is raised only with status -1, for a failed read or a
        /// connection closed by the peer.
        /// </summary>
        public delegate void MessageStatuHandler(string sIpAdress, int iStatu, String sMessage);
        /// <summary>
        /// Raised with status 0. packData is the reader's single reused array, so only the first
        /// datalen bytes are valid, and a handler must copy them before returning because the next
        /// read overwrites them.
        /// </summary>
        public delegate void AcceptDataHandler(string sIpAdress, int iStatu, byte[] packData, int datalen);
        /// <summary>
        /// 客户端
        /// </summary>
        Socket client;
        /// <summary>
        /// 是否正确连接了,启动ReceiveMsg一个线程监接服务器数据，该线程标志
        /// </summary>
        bool bConnectOK;
        /// <summary>
        /// 监测的点发生变化
        /// </summary>
        public event MessageStatuHandler MessageStatu;
        /// <summary>
        /// 收到来自数据
        /// </summary>
        public event AcceptDataHandler AcceptData;

        /// <summary>
        /// A value of 0 or less means the socket default is used. After a successful connect it
        /// holds the size actually in use, which also sizes the reader's array.
        /// </summary>
        public int ReceiveBufferSize { get; set; }

        public int SendBufferSize { get; set; }

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        public Tcp_Client()
        {
            // Zero buffer sizes mean the socket's defaults are taken at connect time.
            bConnectOK = false;
            ReceiveBufferSize = 0;
            SendBufferSize=0;
        }
        #endregion

        /// <summary>
        /// 获取本地IP地址
        /// </summary>
        /// <returns></returns>
        public string getLocalip()
        {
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
        #region 链接
        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <param name="sIpAddress"></param>
        /// <param name="iPort"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public bool bConnect(string sIpAddress, int iPort, out string ErrMsg)
        {
            // ErrMsg stays empty on success and holds the reason on every false return.
            ErrMsg = "";
            IPAddress ip;
            //尝试获取IP地址，如果失败则返回false
            if (!IPAddress.TryParse(sIpAddress, out ip))
            {
                ErrMsg = "【" + sIpAddress + "】非法IP地址!";
                return false;
            }
            try
            {
                //客户端则调用Connect方法
                //连接服务端(IP地址,端口号)
                this.client = new Socket(AddressFamily.InterNetwork,//指定配置的address，可以是ipv4或ipv6地址
                                         SocketType.Stream,//代表一种套接字。采用面向连接的双向可靠的数据流
                                         ProtocolType.Tcp);//给对应的协议赋值
                IPEndPoint ipEnd = new IPEndPoint(ip, iPort);
                //添加TCP保活机制
                // The keep-alive structure is three 32-bit unsigned fields: on/off, idle time in
                // ms, and interval in ms. With a 4-byte uint the array is 12 bytes, at offsets 0,
                // 4 and 8.
                byte[] inOptionValues = new byte[sizeof(uint) * 3];
                // First field, 1, turns keep-alive on; the next two give the idle time and the
                // probe interval.
                BitConverter.GetBytes((uint)1).CopyTo(inOptionValues, 0);
                BitConverter.GetBytes((uint)15000).CopyTo(inOptionValues, sizeof(uint));//如果在15000ms内无数据，则开始发送keepalive  
                BitConverter.GetBytes((uint)15000).CopyTo(inOptionValues, sizeof(uint) * 2);//并每隔15000ms发送一次keepalive 
                // Keep-alive is configured before Connect, so it applies to the connection from
                // the start.
                client.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null); 
                client.Connect(ipEnd);
                // Set before the reader thread starts, because ReceiveMsg loops only while this
                // flag is true.
                bConnectOK = true;
                // A positive property overrides the socket; otherwise the property takes the
                // socket's default, so ReceiveMsg always allocates a nonzero buffer.
                if(this.ReceiveBufferSize > 0)
                {
                    client.ReceiveBufferSize = this.ReceiveBufferSize;
                }
                else
                {
                    this.ReceiveBufferSize = client.ReceiveBufferSize;
                    
                }
                if (this.SendBufferSize > 0)
                {
                    client.SendBufferSize = this.SendBufferSize;
                }
                else
                {
                    this.SendBufferSize = client.SendBufferSize;

                }
                //把等待接受服务器返回信息的接口放入线程中
                Thread threadclient = new Thread(new ThreadStart(ReceiveMsg));
                //设置为后台线程
                threadclient.IsBackground = true;
                // The thread starts only after ReceiveBufferSize is settled, since ReceiveMsg
                // sizes its array from it.
                threadclient.Start();
                return true;
            }
            catch (Exception e)
            {
                ErrMsg = e.Message;
                // Closes the partly set up socket so a failed attempt does not leave it open.
                if (this.client != null) this.client.Close();
                return false;
            }
        }
        #endregion

        #region 接收信息
        private void ReceiveMsg()
        {
            // Allocated once and reused for every read, so its contents change with each Receive.
            byte[] _acceptedbyte = new byte[this.ReceiveBufferSize];//设置大点，以免客户端传过来的大点数据受影响
            int result;
            // The remote "ip:port" text is captured once and identifies this connection in every
            // event.
            string sIpAdress = client.RemoteEndPoint.ToString();
            while (bConnectOK == true)
            {
                try
                {
                    // Receive blocks until data arrives. A result of 0 means the peer closed: the
                    // loop reports -1 and ends, as it does when an exception occurs.
                    result = client.Receive(_acceptedbyte);
                    // Received data is dropped when no AcceptData handler is attached, and the
                    // loop keeps reading.
                    if (result > 0 && AcceptData != null)
                    {
                        AcceptData(sIpAdress, 0, _acceptedbyte, result);
                    }
                    else if (result == 0)
                    {
                        if (MessageStatu != null)
                            MessageStatu(sIpAdress, -1, "接收出错：长度为零。");
                        break;
                    }
                }
                catch (Exception e)
                {
                    if (MessageStatu != null)
                        MessageStatu(sIpAdress,-1, "接收出错：" + e.Message);
                    //退出连接
                    break;
                }
                // A 15 ms pause between reads.
                Thread.Sleep(15);
            }
            // Clearing the flag makes later bolSendData calls return false without touching the
            // socket.
            bConnectOK = false;
        }
        #endregion

        #region 发送信息
        /// <summary>
        /// 发送数据(byte类型)
        /// </summary>
        /// <param name="sendBytes"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public bool bolSendData(byte[] sendBytes, out string ErrMsg)
        {
            // Returns false with an empty ErrMsg when not connected, and false with the exception
            // text when Send throws.
            bool flag = false;
            ErrMsg = "";
            if (bConnectOK == true)
            {
                try
                {
                    client.Send(sendBytes, sendBytes.Length, SocketFlags.None);
                    flag = true;
                }
                catch (Exception e)
                {
                    ErrMsg = "send error:" + e.Message;
                }               

            }
            return flag;
        }
        /// <summary>
        /// 发送数据(string类型)
        /// </summary>
        /// <param name="sendMsg"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public bool bolSendData(string sendMsg, out  string ErrMsg)
        {
            // The text is encoded with Encoding.Default, so the receiver must decode it with the
            // same encoding.
            return bolSendData(Encoding.Default.GetBytes(sendMsg), out ErrMsg);
        }
        #endregion

        #region 断开连接
        /// <summary>
        /// 断开连接
        /// </summary>
        public void DisConnect()
        {
            // Closing the socket makes the reader thread's pending Receive throw, so the reader
            // reports -1 and leaves its loop.
            if (bConnectOK == true)
            {
                try
                {
                    client.Close();
                    client.Dispose();
                    client = null;
                }
                catch (Exception) { }
            }
            // Cleared even when not connected, so calling DisConnect twice is harmless.
            bConnectOK = false;
        }

        #endregion

        
    }
}
