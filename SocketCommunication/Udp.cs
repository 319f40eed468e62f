/*
 * Wraps one UDP socket that the constructor creates and StartListen binds, then reads on a
 * background thread that raises AcceptData with each datagram and its sender's "ip:port". The same
 * socket sends datagrams to one endpoint, to a list of "ip:port" strings, or to this host's own
 * address on a given port. sLocalIp holds the last IPv4 address of the host and serves as the
 * default bind address and default send target. bolStartServiceOK blocks a second StartListen and
 * keeps the read loop running; the send methods do not check it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
namespace SocketCommunication
{
    public class Udp
    {
        /// <summary>
        /// In this class MessageStatu is raised only with status -1, for a receive error.
        /// </summary>
        public delegate void MessageStatuHandler(string sIpAdress, int iStatu, String sMessage);
        /// <summary>
        /// Raised with status 0. packData is the reader's single reused array, so only the first
        /// datalen bytes are valid and a handler must copy them before returning.
        /// </summary>
        public delegate void AcceptDataHandler(string sIpAdress, int iStatu, byte[] packData, int datalen);

        /// <summary>
        /// Created once in the constructor and used for both receiving and sending.
        /// </summary>
        Socket MYsocket;
        /// <summary>
        /// 监听是否就绪
        /// </summary>
        private bool bolStartServiceOK;
        /// <summary>
        /// Last IPv4 address found in the constructor; null when the host has none.
        /// </summary>
        private string sLocalIp; //监测的本机IP
        private int iLocalPort;       //监测的端口号  
        /// <summary>
        /// Shared with ReceiveFrom, which overwrites it with each datagram's sender.
        /// </summary>
        private System.Net.EndPoint RemoteEp;
        /// <summary>
        /// 监测的点发生变化
        /// </summary>
        public event MessageStatuHandler MessageStatu;
        /// <summary>
        /// 服务器收到来自长连接的客户端的数据
        /// </summary>
        public event AcceptDataHandler AcceptData;
        /// <summary>
        /// 设置接收缓存区的大小
        /// </summary>
        public int ReceiveBufferSize { get; set; }
        /// <summary>
        /// 设置发送缓存区的大小
        /// </summary>
        public int SendBufferSize { get; set; }

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        public Udp()
        {

            MYsocket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            //接收缓冲区设置为10M
            this.ReceiveBufferSize = 10485760;
            // 10485760 is 10 × 1024 × 1024 bytes. These sizes are applied in StartListen, so
            // change them before calling it.
            this.SendBufferSize = 10485760;
            // Each IPv4 match overwrites the previous one, so the last address in DNS order is
            // kept.
            foreach (IPAddress _IPAddress in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (_IPAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    sLocalIp = _IPAddress.ToString();
                }
            }

        }
        #endregion getLocalIpList
        /// <summary>
        /// 获得本地IP 列表
        /// </summary>
        /// <returns></returns>
        public List<String> getLocalIpList()
        {
            // Returns every IPv4 address of the host in DNS order; an empty list when there is
            // none.
            List<String> ipList =new List<string>();
            foreach (IPAddress _IPAddress in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (_IPAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    ipList.Add(_IPAddress.ToString());
                }
            }
            return ipList;
        }

        #region 获取本机IP地址
        /// <summary>
        /// 获取本机IP地址
        /// </summary>
        /// <returns></returns>
        public string getLocalIPAddress()
        {
            return sLocalIp;
        }
        #endregion

        #region 启动监听端口服务
        /// <summary>
        /// 启动监听端口服务，用于监听
        /// </summary>
        /// <param name="iPort"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public bool StartListen(string LocalIp,int iPort, out string ErrMsg)
        {
            bool flag = false;
            ErrMsg = "";
            // A second call returns true with an empty ErrMsg and ignores the new address and
            // port.
            if (bolStartServiceOK == true) return true;
            try
            {
                iLocalPort = iPort;
                bolStartServiceOK = true;
                IPAddress ip;
                if(LocalIp.Length==0)
                    ip = IPAddress.Any;
                else
                    ip = IPAddress.Parse(LocalIp);
                IPEndPoint ipe = new IPEndPoint(ip, iLocalPort);
                MYsocket.Bind(ipe);//绑定到本地指定的IP地址和端口上
                // RemoteEp starts as the bound endpoint. ReceiveFrom then overwrites it with each
                // sender's address.
                RemoteEp = ipe;
                // Buffer sizes are set right after Bind and before the reader thread starts.
                MYsocket.ReceiveBufferSize = this.ReceiveBufferSize;
                MYsocket.SendBufferSize = this.SendBufferSize;
                //开启线程监听IP
                Thread threadAccept = new Thread(new ParameterizedThreadStart(Accept_Data));
                //设置为后台线程
                threadAccept.IsBackground = true;
                threadAccept.Start(MYsocket);
                flag = true;
            }
            catch (Exception e)
            {
                // Clears the flag so another StartListen can be tried; ErrMsg holds the exception
                // text.
                bolStartServiceOK = false;
                ErrMsg = e.Message;
            }
            return flag;
        }
        /// <summary>
        /// 启动监听端口服务，用于监听,指定IP为本机IP
        /// </summary>
        /// <param name="iPort"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public bool StartListen(int iPort, out string ErrMsg)
        {
            // Binds to the host's last IPv4 address. If there is none, sLocalIp is null, the
            // Length check throws, and the call returns false with that message.
            return StartListen(sLocalIp, iPort, out ErrMsg);
        }
        /// <summary>
        /// 接收消息
        /// </summary>
        /// <param name="o"></param>
        private void Accept_Data(Object o)
        {
            Socket MYserversocket = o as Socket;
			// Sized from ReceiveBufferSize, 10 MiB by default, and reused for every datagram.
			byte[] _acceptedbyte = new byte[this.ReceiveBufferSize];//设置大点，以免客户端传过来的大点数据受影响
            int result = 0;
            String sIp = "";
            int ePort = 0;
            // Runs while bolStartServiceOK stays true.
            while (this.bolStartServiceOK)
            {
                try
                {
                    //接收指定端用户的请求
                    result = MYserversocket.ReceiveFrom(_acceptedbyte, ref RemoteEp);
                    if (result > 0)
                    {
                        sIp = ((IPEndPoint)RemoteEp).Address.ToString();
                        ePort = ((IPEndPoint)RemoteEp).Port;
                        if (this.AcceptData != null)
                            AcceptData(sIp + ":" + ePort, 0, _acceptedbyte, result);
                    }
                }
                catch (Exception e)
                {
                    // The error names the last sender seen (":0" before any), and the loop keeps
                    // reading.
                    if (this.MessageStatu != null)
                        MessageStatu(sIp + ":" + ePort, -1, "接收出错：" + e.Message);
                    Console.WriteLine("接收出错：" + e.Message);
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
        public bool bolSendData(String[] sIpAdress,byte[] sendBytes, out string ErrMsg)
        {
            // Sends the same bytes to each "ip:port" entry and collects every failure in ErrMsg,
            // each followed by " ; ".
            bool flag = false;
            ErrMsg = "";
            if (sIpAdress.Length > 0)
            {
                foreach(String ipaddr in sIpAdress)
                {
                    String sErr;
                    // Entries must be "ip:port" and longer than 7 characters after trimming.
                    // Shorter entries are skipped silently. An entry without a colon, or with a
                    // port that is not numeric, adds its error and the other entries are still sent.
                    try
                    {
                        if (ipaddr.Trim().Length>7 && !bolSendData(ipaddr.Substring(0, ipaddr.IndexOf(":")).Trim(), int.Parse(ipaddr.Substring(ipaddr.IndexOf(":") + 1).Trim()), sendBytes, out sErr))
                            ErrMsg += (sErr+" ; ");
                    }
                    catch (Exception e)
                    {
                        ErrMsg += ("[" + ipaddr + "]" + e.Message + " ; ");
                    }
                }
                    
            }
            // Success means no entry added an error, so an empty array also returns true.
            if (ErrMsg == string.Empty)
                flag = true;
            return flag;
        }
        /// <summary>
        /// 发送数据(byte类型)
        /// </summary>
        /// <param name="sendBytes"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public bool bolSendData(string sIpAdress, int iPort, byte[] sendBytes, out string ErrMsg)
        {
            // An empty address returns false with an empty ErrMsg.
            bool flag = false;
            ErrMsg = "";
            if(sIpAdress.Length>0)
            {
                try
                {
                    IPAddress ip;
                    if (IPAddress.TryParse(sIpAdress, out ip))
                    {
                        EndPoint ep = new IPEndPoint(ip, iPort);
                        // Sends one datagram; the send does not depend on StartListen.
                        MYsocket.SendTo(sendBytes, ep);
                        flag = true;
                    }
                    else
                        ErrMsg = "["+sIpAdress+":"+iPort+"]非法IP地址!";
                }
                catch (Exception e)
                {
                    ErrMsg = "[" + sIpAdress + ":" + iPort + "]send error:" + e.Message;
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
        public bool bolSendData(string sIpAdress, int iPort, string sendMsg, out  string ErrMsg)
        {
            // The text is encoded with Encoding.Default, so the receiver must decode it with the
            // same encoding.
            return bolSendData(sIpAdress, iPort,Encoding.Default.GetBytes(sendMsg), out ErrMsg);
        }

        public bool bolSendData(int iPort, byte[] sendBytes, out string ErrMsg)
        {
            // Sends to this host's own address, sLocalIp, on the given port.
            return bolSendData(sLocalIp, iPort, sendBytes, out ErrMsg);
        }
        /// <summary>
        /// 发送数据(string类型)
        /// </summary>
        /// <param name="sendMsg"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public bool bolSendData(int iPort, string sendMsg, out  string ErrMsg)
        {
            // Encodes with Encoding.Default and sends to this host's own address on the given
            // port.
            return bolSendData(sLocalIp,iPort, Encoding.Default.GetBytes(sendMsg), out ErrMsg);
        }
        /// <summary>
        /// 发送数据(string类型)
        /// </summary>
        /// <param name="sendMsg"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public bool bolSendData(String[] sIpAdress, string sendMsg, out  string ErrMsg)
        {
            // Encodes once with Encoding.Default and sends the bytes to each "ip:port" entry.
            return bolSendData(sIpAdress, Encoding.Default.GetBytes(sendMsg), out ErrMsg);
        }
        #endregion
    }
     
}
