/*
 * Tests Tcp_Server, Tcp_Client, Udp and WebSocket over loopback. Event handlers push into
 * BlockingCollections, and Next takes from them with a 5 s limit, so each assertion waits for its
 * event in arrival order. The WebSocket tests use the framework's ClientWebSocket, and also raw
 * TCP frames built by Frame and read back with Read.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using SocketCommunication;
using Xunit;
using Server = SocketCommunication.WebSocket;

// On 127.0.0.1 only, on ports the system hands out as free.
public class SocketCommunicationTests
{
    /// <summary>
    /// Binds to port 0 so the system picks an unused port, then releases it for the code under test
    /// to bind.
    /// </summary>
    static int FreePort(SocketType type, ProtocolType protocol)
    {
        using (var s = new Socket(AddressFamily.InterNetwork, type, protocol))
        {
            s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)s.LocalEndPoint).Port;
        }
    }

    static T Next<T>(BlockingCollection<T> events)
    {
        T item;
        // Fails the test instead of blocking when no event comes within 5 s.
        Assert.True(events.TryTake(out item, 5000), "no event within 5 s");
        return item;
    }

    static string Text(byte[] data, int len)
    {
        // Only the first len bytes of data are decoded.
        return Encoding.Default.GetString(data, 0, len);
    }

    [Fact]
    public void Tcp_client_and_server_connect_exchange_data_and_disconnect()
    {
        int port = FreePort(SocketType.Stream, ProtocolType.Tcp);
        var server = new Tcp_Server();
        var client = new Tcp_Client();
        var status = new BlockingCollection<Tuple<string, int>>();
        var atServer = new BlockingCollection<Tuple<string, int, string>>();
        var atClient = new BlockingCollection<Tuple<int, string>>();
        // Status 1 marks a new connection and -1 its end; the ip argument is the connection key.
        server.MessageStatu += (ip, statu, msg, listenPort) => status.Add(Tuple.Create(ip, statu));
        server.AcceptData += (ip, statu, data, len, listenPort) => atServer.Add(Tuple.Create(ip, statu, Text(data, len)));
        client.AcceptData += (ip, statu, data, len) => atClient.Add(Tuple.Create(statu, Text(data, len)));
        string err;
        Assert.True(server.StartListen("127.0.0.1", port, out err), err);
        Assert.True(client.bConnect("127.0.0.1", port, out err), err);

        var connected = Next(status);
        Assert.Equal(1, connected.Item2);
        string key = connected.Item1;
        Assert.StartsWith("127.0.0.1:", key);

        Assert.True(client.bolSendData("ping", out err), err);
        // Data reaching the server carries status 2, and data reaching the client carries status
        // 0.
        Assert.Equal(Tuple.Create(key, 2, "ping"), Next(atServer));
        Assert.True(server.bolSendData(key, "pong", out err), err);
        Assert.Equal(Tuple.Create(0, "pong"), Next(atClient));

        client.DisConnect();
        // DisConnect on the client reaches the server as status -1 for the same key.
        Assert.Equal(Tuple.Create(key, -1), Next(status));
        // The key is gone after that, so sending to it fails with a fixed error text.
        Assert.False(server.bolSendData(key, "late", out err));
        Assert.Equal("连接已关闭!", err);
    }

    [Fact]
    public void Tcp_refuses_a_bad_address_an_unstarted_server_and_clients_closed_by_CloseSocket()
    {
        string err;
        // A host that is not an IP address fails, and the error text quotes it.
        Assert.False(new Tcp_Client().bConnect("not-an-ip", 80, out err));
        Assert.Equal("【not-an-ip】非法IP地址!", err);
        var server = new Tcp_Server();
        // Sending before StartListen fails with its own error text.
        Assert.False(server.bolSendData("127.0.0.1:1", "x", out err));
        Assert.Equal("服务尚未启动!", err);

        int port = FreePort(SocketType.Stream, ProtocolType.Tcp);
        var status = new BlockingCollection<Tuple<string, int>>();
        server.MessageStatu += (ip, statu, msg, listenPort) => status.Add(Tuple.Create(ip, statu));
        Assert.True(server.StartListen("127.0.0.1", port, out err), err);
        var client = new Tcp_Client();
        var atClient = new BlockingCollection<int>();
        client.MessageStatu += (ip, statu, msg) => atClient.Add(statu);
        Assert.True(client.bConnect("127.0.0.1", port, out err), err);
        string key = Next(status).Item1;
        // An empty key closes every connection and stops the listener.
        server.CloseSocket("");
        Assert.False(server.bolSendData(key, "x", out err));
        // The client sees the server close the connection and stops counting as connected.
        Assert.Equal(-1, Next(atClient));
        Assert.False(client.bolSendData("x", out err));

        // A stopped server starts again on the same port.
        Assert.True(server.StartListen("127.0.0.1", port, out err), err);
        Assert.True(new Tcp_Client().bConnect("127.0.0.1", port, out err), err);
        Assert.Equal(1, Next(status).Item2);
    }

    [Fact]
    public void Udp_sends_to_an_address_and_to_a_list_and_refuses_a_bad_address()
    {
        // Each Udp listens on its own port and sends from it.
        int portA = FreePort(SocketType.Dgram, ProtocolType.Udp), portB = FreePort(SocketType.Dgram, ProtocolType.Udp);
        var a = new Udp();
        var b = new Udp();
        var atB = new BlockingCollection<Tuple<string, string>>();
        b.AcceptData += (ip, statu, data, len) => atB.Add(Tuple.Create(ip, Text(data, len)));
        string err;
        Assert.True(a.StartListen("127.0.0.1", portA, out err), err);
        Assert.True(b.StartListen("127.0.0.1", portB, out err), err);

        Assert.True(a.bolSendData("127.0.0.1", portB, "hello", out err), err);
        // The sender shows up as ip:port of a's listening port, so a reply can go straight back.
        Assert.Equal(Tuple.Create("127.0.0.1:" + portA, "hello"), Next(atB));
        // Targets are ip:port strings, and the entry without a port does not make the send fail.
        Assert.True(a.bolSendData(new[] { "127.0.0.1:" + portB, "short" }, "listed", out err), err);
        Assert.Equal("listed", Next(atB).Item2);

        // One invalid address makes the whole list send fail.
        Assert.False(a.bolSendData(new[] { "999.1.2.3:" + portB }, "x", out err));
        Assert.Contains("非法IP地址", err);
    }

    [Fact]
    public void WebSocket_handshakes_decodes_client_frames_sends_large_messages_and_closes()
    {
        int port = FreePort(SocketType.Stream, ProtocolType.Tcp);
        var server = new Server();
        var status = new BlockingCollection<Tuple<string, int>>();
        var atServer = new BlockingCollection<string>();
        server.MessageStatu += (ip, statu, msg, listenPort) => status.Add(Tuple.Create(ip, statu));
        server.AcceptData += (ip, statu, data, len, listenPort) => atServer.Add(Encoding.UTF8.GetString(data, 0, len));
        string err;
        Assert.True(server.StartListen("127.0.0.1", port, out err), err);

        var client = new ClientWebSocket();
        Assert.True(client.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait(5000));
        Assert.Equal(WebSocketState.Open, client.State);
        string key = Next(status).Item1;

        // Sizes 5, 300 and 200000 cover the three payload length forms of a frame: 7 bits, 16 bits
        // and 64 bits.
        foreach (string text in new[] { "hello", new string('x', 300), new string('y', 200000) })
        {
            client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            Assert.Equal(text, Next(atServer));
        }

        Assert.True(server.bolSendData(key, "short", out err), err);
        Assert.Equal("short", Encoding.UTF8.GetString(Receive(client)));
        // 70000 bytes exceed 65535, so the server has to use the 64-bit length form.
        byte[] large = Enumerable.Range(0, 70000).Select(i => (byte)('a' + i % 26)).ToArray();
        Assert.True(server.bolSendData(key, large, out err), err);
        Assert.Equal(large, Receive(client));
        // Sent on a task, so a send that never returns fails the test after 5 s instead of hanging
        // it.
        var empty = System.Threading.Tasks.Task.Run(() => { string e; return server.bolSendData(key, "", out e); });
        Assert.True(empty.Wait(5000) && empty.Result, "an empty message was not sent");
        // An empty message arrives as zero bytes with EndOfMessage set.
        Assert.Empty(Receive(client));

        server.CloseSocket(key);
        // After CloseSocket the client gets either a close message or a failed receive, and both
        // throw.
        Assert.ThrowsAny<Exception>(() => Receive(client));
    }

    [Fact]
    public void WebSocket_takes_frames_split_or_joined_across_reads_fragments_ping_and_close()
    {
        int port = FreePort(SocketType.Stream, ProtocolType.Tcp);
        var server = new Server();
        var status = new BlockingCollection<int>();
        var atServer = new BlockingCollection<string>();
        server.MessageStatu += (ip, statu, msg, listenPort) => status.Add(statu);
        server.AcceptData += (ip, statu, data, len, listenPort) => atServer.Add(Encoding.UTF8.GetString(data, 0, len));
        string err;
        Assert.True(server.StartListen("127.0.0.1", port, out err), err);
        using (var tcp = new TcpClient("127.0.0.1", port))
        {
            var stream = tcp.GetStream();
            // Makes any Read that gets no data within 5 s fail.
            stream.ReadTimeout = 5000;
            byte[] request = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
            stream.Write(request, 0, request.Length);
            Assert.Contains("101 Switching Protocols", Encoding.ASCII.GetString(Read(stream, 129)));
            Assert.Equal(1, Next(status));

            // Two whole messages, one in two fragments with a ping between them, in one write.
            byte[] joined = Frame(0x81, "one").Concat(Frame(0x01, "tw")).Concat(Frame(0x89, "p")).Concat(Frame(0x80, "o")).ToArray();
            // 0x81 is a final text frame, 0x01 a text frame with more to follow, 0x89 a ping and
            // 0x80 the final continuation, so tw and o join into two with the ping between them.
            stream.Write(joined, 0, joined.Length);
            // The server answers the ping with a pong (0x8A) that carries the same one-byte
            // payload.
            Assert.Equal(new byte[] { 0x8A, 1, (byte)'p' }, Read(stream, 3));
            Assert.Equal("one", Next(atServer));
            Assert.Equal("two", Next(atServer));

            byte[] split = Frame(0x81, "three");
            // The first write holds the two header bytes and two mask bytes, so the server has to
            // keep the partial frame until the rest arrives 200 ms later.
            stream.Write(split, 0, 4);
            Thread.Sleep(200);
            stream.Write(split, 4, split.Length - 4);
            Assert.Equal("three", Next(atServer));

            // 0x88 is a close frame with an empty payload.
            byte[] close = Frame(0x88, "");
            stream.Write(close, 0, close.Length);
            // The server answers with its own empty close frame and reports status -1.
            Assert.Equal(new byte[] { 0x88, 0 }, Read(stream, 2));
            Assert.Equal(-1, Next(status));
            // Neither the ping nor the close produced a message.
            Assert.Equal(0, atServer.Count);
        }
    }

    // A client frame, masked with a zero key so its payload stays as written.
    static byte[] Frame(int first, string text)
    {
        // The payload length sits in the low 7 bits of the second byte, beside the mask bit, so
        // the texts given here must stay under 126 bytes.
        byte[] payload = Encoding.UTF8.GetBytes(text);
        return new byte[] { (byte)first, (byte)(0x80 | payload.Length), 0, 0, 0, 0 }.Concat(payload).ToArray();
    }

    static byte[] Read(System.IO.Stream stream, int count)
    {
        var data = new byte[count];
        // Loops until count bytes are in or Read returns 0 at end of stream; r starts at 1 only to
        // enter the loop.
        for (int n = 0, r = 1; n < count && r > 0; n += r) r = stream.Read(data, n, count - n);
        return data;
    }

    static byte[] Receive(ClientWebSocket client)
    {
        var message = new System.IO.MemoryStream();
        // Each ReceiveAsync fills at most 16384 bytes, so the loop joins the pieces until
        // EndOfMessage.
        var buffer = new byte[16384];
        WebSocketReceiveResult result;
        do
        {
            var task = client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            Assert.True(task.Wait(5000));
            result = task.Result;
            // A Close message counts as a failure, and the close test relies on that.
            if (result.MessageType == WebSocketMessageType.Close) throw new WebSocketException("closed");
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return message.ToArray();
    }
}
