/*
 * Opens a port at 9600 and sends STATUS? through the request-reply overload of iSendData. It
 * prints that reply and any bytes AcceptData delivers before closing.
 */
using System;
using System.Text;
using System.Threading;
using SerialPortInterface;

// Usage: SerialPortInterfaceExample <port>
class Program
{
    static int Main(string[] args)
    {
        var port = new iSerialPort();
        port.AcceptData += bytes => Console.WriteLine("AcceptData: " + Encoding.ASCII.GetString(bytes));
        string err;
        if (!port.bOpenSerialPort(args[0], 9600, out err))
        {
            Console.WriteLine("open failed: " + err);
            return 1;
        }
        Console.WriteLine("opened " + port.getPortName() + " at " + port.getBaudRate());
        byte[] reply;
        int count = port.iSendData(Encoding.ASCII.GetBytes("STATUS?"), 300, out reply);
        // iSendData returns -1 on a closed port, so the reply is decoded only for a positive
        // count.
        Console.WriteLine("reply (" + count + " bytes): " + (count > 0 ? Encoding.ASCII.GetString(reply) : ""));
        Thread.Sleep(1000);
        port.CloseSerialPort();
        Console.WriteLine("closed");
        return 0;
    }
}
