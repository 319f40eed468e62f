/*
 * Wraps a System.IO.Ports.SerialPort: line settings sit in properties and are copied into the port
 * only when bOpenSerialPort runs, and after that the class sends bytes either on their own or as a
 * send-then-collect exchange. Incoming bytes are read on the port's DataReceived worker thread.
 * They are handed to the AcceptData event unless a reply call is waiting, in which case they
 * gather in a list shared under a lock. A per-byte time derived from the baud rate sets how long
 * each send sleeps the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO.Ports;

namespace SerialPortInterface
{
    public class iSerialPort
    {
        //可以裝SerialPort
        SerialPort com = null;
        //宣告一個事件 Delegate回傳 byte[],註:記的把參數繼續上去
        public delegate void AcceptDataHandler(byte[] AcceptByte);
        /// <summary>
        /// Raised on the serial port's worker thread, not the caller's, once per chunk read while
        /// no reply call is waiting.
        /// </summary>
        public event AcceptDataHandler AcceptData;

        /// <summary>
        /// Set and cleared by the reply overload of iSendData, and read by DataReceived under the
        /// lock on ByteWaitLst.
        /// </summary>
        bool bolWaiting = false;//通訊'暫時幫忙'接收正常回傳的判斷值
        List<byte> ByteWaitLst = new List<byte>();//通訊'暫時幫忙'接收正常回傳的陣列

        /// <summary>
        /// Milliseconds per byte, taken as 10 bits per byte: at 9600 baud it is about 1.0417 ms. It
        /// stays 0 until a port is opened or its rate is changed.
        /// </summary>
        double RateUnitMsTimes = 0;//Receive and Send	所需時間 需延時計算
        //設置不傳送同位檢查位元、8個資料位、1個停止位，亦為超高頻UHF UHF通訊預設規則協議(通訊協定)。
        public iSerialPort()
        {
            // Only the buffer sizes go straight to the port; the other settings wait in properties
            // until bOpenSerialPort.
            com = new SerialPort();
            DataBits = 8;
            StopBits = StopBits.One;
            Parity = Parity.None;//同位檢查製定為無
            com.ReadBufferSize = 4096;//4k
            com.WriteBufferSize = 2048;//寫入緩衝區大小填充(以bytes為單位)
            // -1 equals SerialPort.InfiniteTimeout, so reads and writes wait with no time limit.
            WriteTimeout = -1;
            ReadTimeout = -1;
            // With a threshold of 1, DataReceived fires as soon as one byte is waiting.
            ReceivedBytesThreshold = 1;
        }
        #region 設定值
        public int DataBits
        {
            set;
            get;
        }
        public StopBits StopBits
        {
            set;
            get;
        }
        public Parity Parity
        {
            set;
            get;
        }
        public int WriteTimeout
        {
            set;
            get;
        }
        public int ReadTimeout
        {
            set;
            get;
        }
        public int ReceivedBytesThreshold
        {
            set;
            get;
        }
        #endregion

        //--------------------------------------------------
        //基礎介面--BEGIN
        //--------------------------------------------------
        //設定BaudRate
        public void setBaudRate(int BaudRate)
        {
            // On a closed port this does nothing, since the rate is applied at open. If the port
            // rejects the rate, the exception is swallowed before the per-byte time changes.
            if (com.IsOpen)
            {
                try
                {
                    //使用者更改通訊速率
                    com.BaudRate = BaudRate;
                    setReadWriteTimes(BaudRate);
                }
                catch (Exception)
                {
                }
            }
        }
        //-------------------------------
        //速率，發送所需時間。
        private void setReadWriteTimes(int BaudRate)
        {
            // For example, 115200 baud gives 10000 / 115200 ≈ 0.0868 ms per byte.
            RateUnitMsTimes = 10000.0 / BaudRate;
        }
        //獲取設定值
        public string getPortName()
        {
            return com.PortName;
        }
        public int getBaudRate()
        {
            return com.BaudRate;
        }
        //相應時間 利用速率算出傳送所需時間
        //SendBit : (byte[]Length + 3)
        public int get_UseTimes(int datalen)
        {
            // Adds three byte times to the length, then rounds up: at 9600 baud, 10 bytes give
            // 1.0417 × 13 ≈ 13.54, which becomes 14 ms.
            return (int)Math.Ceiling(RateUnitMsTimes * (datalen + 3));
        }
        //--------------------------------------------------
        //基礎介面
        //開啟指定序列埠
        public bool bOpenSerialPort(string PortName, int BaudRate, out string strErr)
        {
            strErr = "";
            try
            {
                // Reopening closes any previous port first. The DataReceived handler is removed
                // before it is added, so it stays registered once however often the port opens.
                CloseSerialPort();
                // The per-byte time is updated before the port settings, so it holds even if a
                // later step throws.
                setReadWriteTimes(BaudRate);
                com.BaudRate = BaudRate;
                com.PortName = PortName;
                com.DataBits = this.DataBits;
                com.StopBits = this.StopBits;
                com.Parity = this.Parity;
                com.WriteTimeout = this.WriteTimeout;
                com.ReadTimeout = this.ReadTimeout;
                com.ReceivedBytesThreshold = this.ReceivedBytesThreshold;
                //接收資料通知，當你接收到任何資料時，那麼呼叫DataReceived函數做處理;
                com.DataReceived -= new SerialDataReceivedEventHandler(DataReceived);
                com.DataReceived += new SerialDataReceivedEventHandler(DataReceived);
                // If Open throws, the message goes to strErr and false is returned, with the
                // handler left registered until the next open swaps it.
                com.Open();
                return true;
            }
            catch (Exception e)
            {
                strErr = e.Message;
                return false;
            }
        }
        /// <summary>
        /// Same as the overload above, but the error text is dropped.
        /// </summary>
        public bool bOpenSerialPort(string PortName, int BaudRate)
        {
            string strErr;
            return bOpenSerialPort(PortName, BaudRate, out strErr);
        }
        //--------------------------------------------------
        //基礎介面
        //RecvByte
        private void DataReceived(object sender, System.EventArgs e)
        {
            try
            {
                // Reads only what is buffered at this moment; the rest of a reply can come in
                // later events, which is why a waiting call collects across chunks.
                int bytelength = com.BytesToRead;
                if (bytelength > 0)
                {
                    byte[] bdata = new byte[bytelength];
                    this.com.Read(bdata, 0, bytelength);
                    // DataReceived runs on a serial-port worker thread, so while a request/reply
                    // call is waiting, every arriving chunk is collected in ByteWaitLst instead of
                    // being raised as an event. The lock keeps the list whole while the
                    // waiting caller copies it.
                    lock (ByteWaitLst)
                    {
                        if (bolWaiting)
                        {
                            ByteWaitLst.AddRange(bdata);
                        }
                        else
                        {
                            // With no subscriber this call throws and the outer catch drops the
                            // chunk.
                            AcceptData(bdata); //接收 handle
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        //--------------------------------------------------
        //基礎介面
        //傳送--
        public int iSendData(byte[] byteSend, int delayMsTimes = -1)
        {
            // Return codes: -1 port closed, -2 write threw, 0 written.
            if (!com.IsOpen)
            {
                return -1;
            }
            try
            {
                com.Write(byteSend, 0, byteSend.Length);
                // A negative delay sleeps the estimated transmit time, zero returns at once, and a
                // positive delay sleeps exactly that long.
                if (delayMsTimes < 0) Thread.Sleep(get_UseTimes(byteSend.Length));
                else if (delayMsTimes > 0) Thread.Sleep(delayMsTimes);
                return 0;// << 提前回傳0
            }
            catch (Exception)
            {
                return -2;
            }
        }
        //基礎介面
        //傳送跟回饋
        public int iSendData(byte[] byteSend, int delayMsTimes, out byte[] resultByte)
        {
            // When nothing arrives this one-byte array is what the caller gets, so callers should
            // go by the returned count, not the array length.
            resultByte = new byte[1];
            if (!com.IsOpen)
            {
                return -1;
            }
            try
            {
                //開始暫時幫忙接收 正常回傳的值
                lock (ByteWaitLst) { bolWaiting = true; ByteWaitLst.Clear(); }
                //傳送
                com.Write(byteSend, 0, byteSend.Length);
                int uTimes = get_UseTimes(byteSend.Length);
                Thread.Sleep(uTimes);//通訊傳送所需時間，依TX數量計算
                //資料接收很有可能會是分段的，據相應時間繼續等待多少:兩個封包的最大間隔時間，超過延時，視為已經接受完畢
                if (delayMsTimes > uTimes)
                {
                    delayMsTimes = delayMsTimes - uTimes;
                    // The wait is fixed: the loop sleeps in 15 ms slices and does not end early
                    // when bytes arrive.
                    while (delayMsTimes > 0)
                    {
                        if (delayMsTimes > 15)
                        {
                            delayMsTimes -= 15;
                            Thread.Sleep(15);
                        }
                        else
                        {
                            Thread.Sleep(delayMsTimes);
                            break;
                        }
                    }
                }
                //結束暫時幫忙接收 正常回傳的值
                //接收回來的值放在 ByteWaitLst
                lock (ByteWaitLst)
                {
                    if (ByteWaitLst.Count > 0)
                    {
                        resultByte = ByteWaitLst.ToArray(); //可放回陣列
                    }
                    bolWaiting = false;
                    // The flag is cleared inside the same lock that copies the list, so any later
                    // chunk goes to AcceptData. The count returned is 0 when nothing came.
                    return ByteWaitLst.Count;
                }
            }
            catch (Exception)
            {
                // Clearing the flag here keeps later data from piling up unseen after a failed
                // exchange.
                bolWaiting = false;
                return -2;
            }
        }
        //--------------------------------------------------
        //基礎介面
        //檢查通訊埠是否開啟,回傳值ture通訊埠開啟;回傳值false通訊埠關閉。
        public bool IsOpen()
        {
            return this.com.IsOpen;
        }
        //--------------------------------------------------
        //基礎介面
        //清除傳輸緩存preCache
        public void DiscardInBuffer()
        {
            // A closed port makes this a no-op, and any exception from the discard is swallowed.
            if (!com.IsOpen)
            {
                return;
            }
            try
            {
                com.DiscardInBuffer();
            }
            catch (Exception)
            {
            }
        }
        //清除剩餘寫入佇列分段封包
        public void DiscardOutBuffer()
        {
            if (!com.IsOpen)
            {
                return;
            }
            try
            {
                com.DiscardOutBuffer();
            }
            catch (Exception)
            {
            }
        }
        //--------------------------------------------------
        //基礎介面
        //關閉串列埠
        public void CloseSerialPort()
        {
            try
            {
                // Both discards return early on a port that is not open, so closing never fails on
                // them.
                DiscardInBuffer();
                DiscardOutBuffer();
                this.com.Close();
            }
            catch (Exception)
            {
            }
        }
        //--------------------------------------------------
        //基礎介面--END
        //--------------------------------------------------

    }
}
