/*
 * Starts TCP, UDP and WebSocket echo servers that print whatever they receive and send it back. It
 * then connects a Tcp_Client to the TCP server, so the client's greeting comes back as an echo.
 */
using System;
using System.Text;
using SocketCommunication;

// Usage: SocketCommunicationExample.exe <tcp port> <udp port> <websocket port>
// Echo servers on 127.0.0.1; runs until Enter.
class Program
{
    static void Main(string[] args)
    {
        string err;
        var tcp = new Tcp_Server();
        // Status 1 arrives on connect and -1 on close.
        tcp.MessageStatu += (ip, statu, msg, port) => Console.WriteLine("tcp " + ip + " status " + statu + " " + msg);
        tcp.AcceptData += (ip, statu, data, len, port) =>
        {
            Console.WriteLine("tcp " + ip + ": " + Encoding.Default.GetString(data, 0, len).TrimEnd());
            // The ip argument is the connection key, so the reply goes back to the same client.
            tcp.bolSendData(ip, data, out err);
        };
        // A failed start is only printed, and the other servers still start.
        if (!tcp.StartListen("127.0.0.1", int.Parse(args[0]), out err)) Console.WriteLine("tcp: " + err);

        var udp = new Udp();
        udp.AcceptData += (ip, statu, data, len) =>
        {
            Console.WriteLine("udp " + ip + ": " + Encoding.Default.GetString(data, 0, len).TrimEnd());
            // The sender arrives as ip:port, and its two parts give the reply address.
            string[] sender = ip.Split(':');
            udp.bolSendData(sender[0], int.Parse(sender[1]), Encoding.Default.GetString(data, 0, len), out err);
        };
        if (!udp.StartListen("127.0.0.1", int.Parse(args[1]), out err)) Console.WriteLine("udp: " + err);

        var ws = new WebSocket();
        ws.MessageStatu += (ip, statu, msg, port) => Console.WriteLine("websocket " + ip + " status " + statu + " " + msg);
        ws.AcceptData += (ip, statu, data, len, port) =>
        {
            Console.WriteLine("websocket " + ip + ": " + Encoding.UTF8.GetString(data, 0, len));
            ws.bolSendData(ip, Encoding.UTF8.GetString(data, 0, len), out err);
        };
        if (!ws.StartListen("127.0.0.1", int.Parse(args[2]), out err)) Console.WriteLine("websocket: " + err);

        var client = new Tcp_Client();
        client.AcceptData += (ip, statu, data, len) => Console.WriteLine("client got echo: " + Encoding.Default.GetString(data, 0, len).TrimEnd());
        if (client.bConnect("127.0.0.1", int.Parse(args[0]), out err))
            client.bolSendData("hello from Tcp_Client\n", out err);
        else
            Console.WriteLine("client: " + err);

        Console.WriteLine("Press Enter to stop.");
        Console.ReadLine();
        // Only the client is disconnected before the program ends.
        client.DisConnect();
    }
}
