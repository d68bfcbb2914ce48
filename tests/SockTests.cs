/*
 * Tests the CsSock classes over the loopback address: SockServer accepting connections, SockClient
 * connecting, sending and receiving with its error codes, asynchronous connects, socket options,
 * and SockDatagram sending, receiving, sharing a port and joining multicast. Take waits up to five
 * seconds for a queued item and fails the test if none arrives. ClosedEndPoint and FreeUdpEndPoint
 * get port numbers from the OS by binding port 0 and then releasing it. Listen starts a server on
 * an OS-chosen port and queues every SockClient that it accepts.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CsSock;
using Xunit;

public class SockTests
{
    private static readonly IPAddress Loopback = IPAddress.Loopback;

    private static T Take<T>(BlockingCollection<T> items)
    {
        T item;
        Assert.True(items.TryTake(out item, 5000), "nothing arrived in time");
        return item;
    }

    // A port that nothing listens on: the OS picks it, then it is closed again.
    private static IPEndPoint ClosedEndPoint()
    {
        // Port 0 makes the OS choose a port. Once Stop runs nothing listens there, so a connect to
        // that port is refused.
        TcpListener listener = new TcpListener(Loopback, 0);
        listener.Start();
        IPEndPoint ep = (IPEndPoint)listener.LocalEndpoint;
        listener.Stop();
        return ep;
    }

    private static IPEndPoint FreeUdpEndPoint()
    {
        // Disposing the UdpClient releases the port before the endpoint is returned.
        using (UdpClient udp = new UdpClient(new IPEndPoint(Loopback, 0))) {
            return (IPEndPoint)udp.Client.LocalEndPoint;
        }
    }

    private static SockServer Listen(BlockingCollection<SockClient> accepted)
    {
        SockServer server = new SockServer();
        Assert.Equal(0, server.BindListen(new IPEndPoint(Loopback, 0)));
        // The handler is attached before StartAsyncAccept, so every accepted connection reaches
        // the queue.
        server.SockServerAccept += (sender, socli) => accepted.Add(socli);
        Assert.True(server.StartAsyncAccept());
        return server;
    }

    [Fact]
    public void SockServerHandsEachConnectionToSockServerAccept()
    {
        BlockingCollection<SockClient> accepted = new BlockingCollection<SockClient>();
        SockServer server = Listen(accepted);
        // Binding an endpoint that is already listening returns -2, and a null endpoint returns
        // -1.
        Assert.Equal(-2, new SockServer().BindListen(server.LocalEndPoint));
        Assert.Equal(-1, new SockServer().BindListen(null));
        for (int i = 0; i < 2; i++) {
            SockClient client = new SockClient();
            Assert.Equal(0, client.Connect(server.LocalEndPoint));
            SockClient peer = Take(accepted);
            // The accepted peer's remote endpoint equals the client's local endpoint, which ties
            // the peer to this connection.
            Assert.Equal(client.LocalEndPoint, peer.RemoteEndPoint);
            client.Close();
            peer.Close();
        }
        server.Close();
    }

    [Fact]
    public void SockClientConnectsSendsAndReceivesUntilThePeerCloses()
    {
        BlockingCollection<SockClient> accepted = new BlockingCollection<SockClient>();
        SockServer server = Listen(accepted);
        SockClient client = new SockClient();
        // Connect returns -1 for null, -2 when the connection is refused, and -3 when the local
        // bind fails because the server already holds that endpoint. Send before any connection
        // returns -2.
        Assert.Equal(-1, client.Connect(null));
        Assert.Equal(-2, client.Connect(ClosedEndPoint()));
        Assert.Equal(-3, client.Connect(server.LocalEndPoint, server.LocalEndPoint));
        Assert.Equal(-2, client.Send(new byte[] { 1 }, 1));
        // Binding the local side to loopback port 0 lets the OS choose the client's port.
        Assert.Equal(0, client.Connect(server.LocalEndPoint, new IPEndPoint(Loopback, 0)));
        Assert.Equal(Loopback, client.LocalEndPoint.Address);
        // A null buffer or a zero length is rejected with -1.
        Assert.Equal(-1, client.Send(null, 1));
        Assert.Equal(-1, client.Send(new byte[] { 1 }, 0));

        SockClient peer = Take(accepted);
        BlockingCollection<Tuple<byte[], int>> received = new BlockingCollection<Tuple<byte[], int>>();
        peer.SockClientReceive += (sender, buff, leng) => received.Add(Tuple.Create(buff, leng));
        Assert.True(peer.StartAsyncReceive());
        Assert.Equal(0, client.Send(new byte[] { 1, 2, 3 }, 3));
        Tuple<byte[], int> block = Take(received);
        Assert.Equal(new byte[] { 1, 2, 3 }, block.Item1);
        Assert.Equal(3, block.Item2);
        Assert.Equal(0, client.Send(new byte[] { 4, 5, 6 }, 2));
        // Only the given length is sent, so sending 2 bytes of a 3-byte array delivers a buffer of
        // exactly those 2 bytes.
        Assert.Equal(new byte[] { 4, 5 }, Take(received).Item1);
        client.Close();
        // When the sender closes, the receive handler is called once with a null buffer and length
        // 0.
        Assert.Equal(Tuple.Create((byte[])null, 0), Take(received));
        peer.Close();
        server.Close();
    }

    [Fact]
    public void StartAsyncConnectReportsTheResult()
    {
        SockServer server = Listen(new BlockingCollection<SockClient>());
        BlockingCollection<bool> results = new BlockingCollection<bool>();
        SockClient client = new SockClient();
        client.SockClientConnect += (sender, connectresult) => results.Add(connectresult);
        // True means the connect was started. Its outcome arrives later through SockClientConnect.
        Assert.True(client.StartAsyncConnect(server.LocalEndPoint));
        Assert.True(Take(results));
        Assert.True(client.Connected);
        client.Close();
        // The same client can start a new connect after Close. A refused connect is reported as
        // false, while a null endpoint returns false at once.
        Assert.True(client.StartAsyncConnect(ClosedEndPoint(), new IPEndPoint(Loopback, 0)));
        Assert.False(Take(results));
        Assert.False(client.StartAsyncConnect(null));
        server.Close();
    }

    [Fact]
    public void SocketOptionsNeedASocket()
    {
        SockClient client = new SockClient();
        // Every option call returns -2 until the client has a connected socket.
        Assert.Equal(-2, client.SetSockOptNoDelay(true));
        Assert.Equal(-2, client.SetSockOptSendTimeout(1000));
        Assert.Equal(-2, client.SetSockOptKeepAlive(1, 10000, 1000));
        SockServer server = Listen(new BlockingCollection<SockClient>());
        Assert.Equal(0, client.Connect(server.LocalEndPoint));
        Assert.Equal(0, client.SetSockOptNoDelay(true));
        Assert.Equal(0, client.SetSockOptSendTimeout(1000));
        Assert.Equal(0, client.SetSockOptKeepAlive(1, 10000, 1000));
        client.Close();
        server.Close();
    }

    [Fact]
    public void SockDatagramDeliversEachDatagramWithItsSender()
    {
        IPEndPoint target = FreeUdpEndPoint();
        IPEndPoint source = FreeUdpEndPoint();
        SockDatagram receiver = new SockDatagram();
        SockDatagram sender = new SockDatagram();
        Assert.True(receiver.Bind(target));
        Assert.True(sender.Bind(source));
        BlockingCollection<Tuple<byte[], int, IPEndPoint>> received = new BlockingCollection<Tuple<byte[], int, IPEndPoint>>();
        // Each datagram is delivered with its buffer, its length and the sender's endpoint.
        receiver.SockDatagramReceive += (buff, leng, remoteEP) => received.Add(Tuple.Create(buff, leng, remoteEP));
        Assert.True(receiver.StartAsyncReceive());
        // Send returns the number of bytes sent, so 2 bytes of a 3-byte array give 2.
        Assert.Equal(3, sender.Send(new byte[] { 1, 2, 3 }, 3, target));
        Assert.Equal(2, sender.Send(new byte[] { 4, 5, 6 }, 2, target));
        Tuple<byte[], int, IPEndPoint> datagram = Take(received);
        Assert.Equal(new byte[] { 1, 2, 3 }, datagram.Item1);
        Assert.Equal(3, datagram.Item2);
        // The reported sender is the endpoint that the sending socket was bound to.
        Assert.Equal(source, datagram.Item3);
        datagram = Take(received);
        Assert.Equal(new byte[] { 4, 5 }, datagram.Item1);
        Assert.Equal(source, datagram.Item3);
        // A null buffer, a zero length or a null target each return -1.
        Assert.Equal(-1, sender.Send(null, 1, target));
        Assert.Equal(-1, sender.Send(new byte[] { 1 }, 0, target));
        Assert.Equal(-1, sender.Send(new byte[] { 1 }, 1, null));
        receiver.Close();
        sender.Close();
    }

    [Fact]
    public void BindForceSharesAPortAndJoinsMulticastOnLoopback()
    {
        IPEndPoint local = FreeUdpEndPoint();
        SockDatagram first = new SockDatagram();
        SockDatagram second = new SockDatagram();
        // Join fails while the socket is not yet bound.
        Assert.False(first.Join(IPAddress.Parse("239.255.10.20")));
        Assert.True(first.BindForce(local));
        // BindForce lets a second socket bind the very same endpoint.
        Assert.True(second.BindForce(local));

        Assert.True(first.Join(IPAddress.Parse("239.255.10.20")));
        Assert.True(first.Unjoin());
        // Unjoin also returns true when no group is joined.
        Assert.True(first.Unjoin());
        Assert.True(first.SetMulticastTTL(4));
        Assert.True(first.SetMulticastInterface(NetworkInterface.LoopbackInterfaceIndex));
        // An interface index of -1 is rejected.
        Assert.False(first.SetMulticastInterface(-1));
        first.Close();
        second.Close();
    }
}
