/*
 * Wraps a System.IO.Ports.SerialPort so callers can open, reconfigure, read and write one port,
 * and optionally log traffic to a file as hex. Incoming bytes arrive through the port's
 * DataReceived callback, are gathered into one buffer and handed to the public DataReceived event
 * with status 1, or with null data and status -1 on an exception. Outgoing commands can be written
 * directly or enqueued and sent one at a time by a background thread that waits each command's own
 * interval after it. The bolClose flag is shared by the callback, the queue thread and the write
 * methods, and opening a port clears it and starts a new queue thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.IO.Ports;
using System.IO;


namespace ISerialPort
{
    public class SPort
    {
        /// <summary>
        /// The underlying port. DataBits, StopBits, Parity and the two timeouts are copied onto it
        /// only inside bOpenSerialPort, so changing those properties on an open port has no effect
        /// until the next open.
        /// </summary>
        private System.IO.Ports.SerialPort com;
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Parity Parity { get; set; }
        public int WriteTimeout { get; set; }
        public int ReadTimeout { get; set; }
        /// <summary>
        /// Only compared against 50 in Com_DataReceived: at 50 or more each event does one read,
        /// below 50 it keeps reading until the port reports no bytes left.
        /// </summary>
        public int ReadInterval { get; set; }
        private string curPortName { get; set; }
        /// <summary>
        /// Set only by bOpenSerialPort, so setBaudRate and bReOpenSerialPort leave it unchanged.
        /// </summary>
        private int curBaudRate { get; set; }
        public bool IsEventDataReceived { get; set; }

        /// <summary>
        /// iStatu is 1 when datas holds received bytes and -1, with datas null, when a read or
        /// queued write threw.
        /// </summary>
        public delegate void DataReceivedHandler(string portName, byte[]  datas, int iStatu);

        public event DataReceivedHandler DataReceived;

        public bool RtsEnable { get { return com.RtsEnable; } set { com.RtsEnable = value; } }
        public bool DtrEnable { get { return com.DtrEnable; } set { com.DtrEnable = value; } }

        private Thread WriteThread;

        /// <summary>
        /// Set by CloseSerialPort and cleared on a successful open; it ends the queue thread's
        /// loop, makes the receive callback return early and makes iWrite and iWriteNew return -1.
        /// </summary>
        private bool bolClose = false;
        /// <summary>
        /// True while sReadLine is waiting or reading, so the event callback leaves the bytes in
        /// the port buffer for ReadLine.
        /// </summary>
        private bool IsReadLine = false;
        /// <summary>
        /// Reused by every receive event and cleared at the start of each one; subscribers get a
        /// copy made by ToArray.
        /// </summary>
        private List<byte> TempDataPackArr = new List<byte>();
        /// <summary>
        /// One queued command. bDType is always set to 0 by iWriteNew and is never read.
        /// </summary>
        struct WriteDataPack
        {
            public byte bDType { get; set; }
            public int iIntervalTimes { get; set; }
            public byte[] bDatas { get; set; }
            public string cmdName { get; set; }
        }
        private ConcurrentQueue<WriteDataPack> WriteDataPackQueue;
        public SPort()
        {
            com = new System.IO.Ports.SerialPort();
            DataBits = 8;
            StopBits = StopBits.One;
            Parity = Parity.None;

            com.ReadBufferSize = 8192;
            com.WriteBufferSize = 2048;
            com.DtrEnable = false;
            ReadInterval = 1;
            
            curPortName = "";
            WriteTimeout = 15000;
            ReadTimeout = 15000;
        
            IsEventDataReceived = true;
            com.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(Com_DataReceived);
            WriteDataPackQueue = new ConcurrentQueue<WriteDataPack>();
        }

        #region 检测串口接收区数据，但不事件接收函数

        /// <summary>
        /// Polls the port without the event. Returns false, with a one-byte placeholder array, when
        /// the port is closed or nothing is waiting; otherwise it reads exactly the bytes counted
        /// at the call.
        /// </summary>
        public bool IsReadComData(out byte[] datas)
        {
            bool bOK = false;
            datas = new byte[1];
            if (com.IsOpen)
            {
                int iLength = com.BytesToRead;
                if (iLength > 0)
                {
                    datas = new byte[iLength];
                    com.Read(datas, 0, iLength);
                    bOK = true;
                }
            }
            return bOK;
        }
        #endregion
        private bool bolWriteLog = false;
        /// <summary>
        /// Runs on the thread the SerialPort uses for its event, not on the UI thread, so
        /// DataReceived subscribers must marshal to the UI themselves.
        /// </summary>
        private void Com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (IsReadLine) return;
            if (!IsEventDataReceived) return;
            if (bolClose) return ;
            try
            {               
                int iLength = com.BytesToRead; //不能用具体的len数据来定义receiveddata的长度。
                if (iLength > 0)
                {
                    TempDataPackArr.Clear();
                    // Example with ReadInterval 1: 10 bytes are read, 6 more have arrived, so the
                    // loop reads those 6 and stops once BytesToRead is 0, delivering 16 bytes in
                    // one event.
                    while (iLength > 0)
                    {
                        if (bolClose) return;
                        if (!com.IsOpen) return;
                        byte[] receivedData = new byte[iLength];                        
                        com.Read(receivedData, 0, iLength);
                        TempDataPackArr.AddRange(receivedData);
                        if (ReadInterval >= 50)
                        {
                            Thread.Sleep(1);
                            break;
                        }
                        else{
                            iLength = com.BytesToRead;
                            iLength = com.BytesToRead;// 强制具有延时系统
                            if (bolClose) return;
                        }

                    }                     

                    // Received lines only go into QueueLog here; they reach the file when the
                    // queue thread next sends a command and drains the log queue.
                    if (bolWriteLog)
                    {
                        StringBuilder str = new StringBuilder();
                        foreach (var x in TempDataPackArr)
                        {
                            str.Append(x.ToString("x2") + " ");
                        }
                        writeLog("【接收】" + str.ToString());
                    }

                    if (DataReceived != null)
                    {
                        DataReceived.Invoke(curPortName, TempDataPackArr.ToArray(), 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("DataReceived error:" + ex.Message);
                if (DataReceived != null)
                {
                    DataReceived.Invoke(curPortName, null, -1);
                }
            }
        }

        #region 线程处理函数

            #region 日志线程
        StreamWriter SWriteLog;
        ConcurrentQueue<string> QueueLog;
        /// <summary>
        /// The file is opened with append false, so an existing file is overwritten. Logging cannot
        /// be turned off again once this has been called.
        /// </summary>
        public void setLogFile(string strFileLog)
        {
            // A writer from an earlier call is closed before the new one replaces it.
            if (SWriteLog != null) SWriteLog.Dispose();
            SWriteLog = new StreamWriter(strFileLog, false);
            QueueLog = new ConcurrentQueue<string>();
            bolWriteLog = true;
        }

        private void writeLog(string sText)
        {
            if (bolWriteLog)
            {
                // Each entry is stamped with the local time to the millisecond and ends with CRLF.
                QueueLog.Enqueue(System.DateTime.Now.ToString("HH:mm:ss.fff") + " " + sText + "\r\n");
            }
        }
            #endregion
        #endregion

        #region 写入端口数据队
        public int getRemainCmdCount()
        {
            return WriteDataPackQueue.Count;
        }
        /// <summary>
        /// Sends at most one command per pass, then sleeps that command's interval, or 100 ms when
        /// the queue is empty. Example: two commands queued with intervals 20 and 300 are written
        /// 20 ms apart, then the thread waits 300 ms.
        /// </summary>
        private void WriteQueueThread()
        {
            int iDelayTime = 100;
            WriteDataPack dpack;
            StringBuilder strsb = new StringBuilder();
            while (!bolClose)
            {
                if (WriteDataPackQueue.Count > 0)
                {
                    if (WriteDataPackQueue.TryDequeue(out dpack))
                    {
                        try
                        {
                            // When the port is closed the command has already been dequeued and is
                            // dropped without being sent, and the previous delay is kept.
                            if (com.IsOpen)
                            {
                                com.Write(dpack.bDatas, 0, dpack.bDatas.Length);
                                iDelayTime = dpack.iIntervalTimes;
                                if (bolWriteLog)
                                {
                                    strsb.Clear();
                                    foreach (var x in dpack.bDatas)
                                    {
                                        strsb.Append(x.ToString("x2") + " ");
                                    }
                                    writeLog("【" + dpack.cmdName + "】" + strsb.ToString());
                                    

                                    // Only the entries counted now are drained, so lines added
                                    // during the drain wait for the next sent command.
                                    int len = QueueLog.Count;
                                    strsb.Clear();
                                    string strT;
                                    for (int ii = 0; ii < len; ii++)
                                    {
                                        if (QueueLog.TryDequeue(out strT))
                                        {
                                            strsb.Append(strT);
                                        }
                                    }
                                    SWriteLog.Write(strsb.ToString());
                                    SWriteLog.Flush();
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // A failed write is reported the way a failed read is: status -1, no data.
                            if (DataReceived != null) DataReceived.Invoke(curPortName, null, -1);
                        };
                    }
                }
                else
                {
                    iDelayTime = 100;
                }
                Thread.Sleep(iDelayTime);
            }
        }

        /// <summary>
        /// Queues the bytes and returns at once with 0, or -1 after a close. Commands queued before
        /// the first open are sent once the open starts the queue thread. The array is queued as
        /// passed, so changing it before it is sent changes what goes out.
        /// </summary>
        public int iWriteNew(string sName, byte[] byteSend, int iInterval = 100)
        {
            if (bolClose) return -1;
            WriteDataPackQueue.Enqueue(new WriteDataPack { cmdName = sName, bDType = 0, bDatas = byteSend, iIntervalTimes = iInterval });
            return 0;
        }

        #endregion
        public void setReadBufferSize(int BufferSize)
        {
            com.ReadBufferSize = BufferSize;
        }
        public void setWriteBufferSize(int BufferSize)
        {
            com.WriteBufferSize = BufferSize;
        }

        //COM5  19200  8  n  1,
        public bool bOpenSerialPort(string PortName, int BaudRate, out string strErr)
        {
            strErr = "";
            try
            {
                // Closing first sets bolClose, which ends the earlier queue thread's loop before a
                // new thread is started below.
                CloseSerialPort();
                com.BaudRate = BaudRate;
                com.PortName = PortName;
                com.DataBits = DataBits;
                com.StopBits = StopBits;
                com.Parity = Parity;

                com.WriteTimeout = WriteTimeout;
                com.ReadTimeout = ReadTimeout;

                com.Open();
                curBaudRate = BaudRate;
                curPortName = PortName;
                // Bytes buffered before the open are dropped, so the first event carries only
                // fresh data.
                DiscardInBuffer();
                DiscardOutBuffer();
                bolClose = false;
                WriteThread = new Thread(WriteQueueThread) { IsBackground = true };
                WriteThread.Start();
                return true;
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                // On failure curPortName is left empty, so a later CloseSerialPort does nothing.
                return false;
            }

        }

        /// <summary>
        /// Reopens with the name and settings still held by the port from the last open. If that
        /// name is not in the current port list, nothing is opened and the result says whether the
        /// port is open.
        /// </summary>
        public bool bReOpenSerialPort()
        {
            try
            {
                string[] SerialPortName = SerialPort.GetPortNames();
                if (Array.IndexOf<string>(SerialPortName, com.PortName) >= 0)
                {
                    CloseSerialPort();
                    com.Open();
                    curPortName = com.PortName;
                    DiscardInBuffer();
                    DiscardOutBuffer();
                    bolClose = false;
                    WriteThread = new Thread(WriteQueueThread) { IsBackground = true };
                    WriteThread.Start();
                }
                // If the name was not found, this reports the current state of the port without
                // changing it.
                return !bolClose && com.IsOpen;
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string whenever the port is not open, even if a name was set before.
        /// </summary>
        public string getSerialPortName()
        {
            if (com.IsOpen)
                return curPortName;
            else
                return "";
        }
        public int getBaudRate()
        {
            return curBaudRate;
        }

        /// <summary>
        /// Stops the event callback from taking the bytes, waits 50 ms while pumping window
        /// messages, then blocks in ReadLine for up to ReadTimeout. Any exception, including a
        /// timeout, yields an empty string.
        /// </summary>
        public string sReadLine()
        {
            IsReadLine = true;
            DelayTimes(50);
            string strData = "";
            if (com.IsOpen)
            {
                try
                {
                    strData = com.ReadLine();
                }
                catch (Exception) { }
            }            
            IsReadLine = false;
            return strData;
        }
        /// <summary>
        /// Writes synchronously on the caller's thread, bypassing the queue and its interval.
        /// Returns -1 if the port is closed or bolClose is set, and -2 if Write throws, for example
        /// on WriteTimeout.
        /// </summary>
        public int iWrite(byte[] byteSend)
        {

            if (bolClose) return -1;
            if (!com.IsOpen) return -1;
            try
            {
                com.Write(byteSend, 0, byteSend.Length);
                return 0;
            }
            catch (Exception) {
                return -2;
            }
        }

        /// <summary>
        /// Unlike iWrite this checks only IsOpen, not bolClose.
        /// </summary>
        public int iWriteLine(string datas)
        {
            if (!com.IsOpen) return -1;
            try
            {
                com.WriteLine(datas);
                return 0;
            }
            catch (Exception) {
                return -2;
            }
        }

        /// <summary>
        /// Changes only the open port: curBaudRate is not updated, so getBaudRate keeps the value
        /// from the last bOpenSerialPort. Invalid values are ignored silently.
        /// </summary>
        public void setBaudRate(int BaudRate)
        {

            if (com.IsOpen)
            {
                try
                {
                    com.BaudRate = BaudRate;
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// The property is updated only after the port accepts the value, so the next
        /// bOpenSerialPort reapplies it. When the port is closed nothing is stored.
        /// </summary>
        public void setDataBits(int DataBits)
        {

            if (com.IsOpen)
            {
                try
                {
                    com.DataBits = DataBits;
                    this.DataBits = DataBits;
                }
                catch (Exception) { }
            }
        }
        public void setStopBits(StopBits StopBits)
        {
            if (com.IsOpen)
            {
                try
                {
                    com.StopBits = StopBits;
                    this.StopBits = StopBits;
                }
                catch (Exception) { }
            }
        }
        public void setParity(Parity Parity)
        {
            if (com.IsOpen)
            {
                try
                {
                    com.Parity = Parity;
                    this.Parity = Parity;
                }
                catch (Exception) { }
            }

        }
        /// <summary>
        /// Does nothing on a closed port, and exceptions from the port are swallowed.
        /// </summary>
        public void DiscardInBuffer()
        {
            if (!com.IsOpen) return;
            try
            {
                com.DiscardInBuffer();
            }
            catch (Exception) { }
        }
        public void DiscardOutBuffer()
        {
            if (!com.IsOpen) return;
            try
            {
                com.DiscardOutBuffer();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Busy-waits while calling Application.DoEvents, so the UI stays responsive and reentrant
        /// handlers may run during the wait. The 1 ms sleeps mean the wait can run slightly past
        /// the requested time, and zero or negative values return at once.
        /// </summary>
        public void DelayTimes(int Milliseconds)
        {
            Stopwatch stopwatch = new Stopwatch();
            int delayTime = 0;
            stopwatch.Start();
            while (Milliseconds > delayTime)
            {
                delayTime = (int)stopwatch.ElapsedMilliseconds;
                Application.DoEvents();
                Thread.Sleep(1);
            }
            stopwatch.Stop();
            stopwatch = null;
        }
        /// <summary>
        /// Acts only when a port name is recorded from a successful open. bolClose is set before
        /// Close so the callback and queue thread stop touching the port, and the 50 ms sleep gives
        /// them time to notice. Queued commands are kept.
        /// </summary>
        public void CloseSerialPort()
        {
            if (curPortName != string.Empty)
            {
                try
                {
                    bolClose = true;
                    com.Close();
                    curPortName = "";
                    Console.WriteLine("closePort");
                    Thread.Sleep(50);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("CloseSerialPort:" + ex.Message);
                }
            }
        }
    }

}
