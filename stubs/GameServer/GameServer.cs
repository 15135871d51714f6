// Stand-in for the game's TCP server, which can't be had here. It listens on this machine's
// loopback address, port 6062, and speaks the protocol that Multiplayer.cs reads and writes:
// client packets are a length byte then the type and body; server packets are a 4-byte
// little-endian length then the payload, type first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public class GameServer
{
    const byte Version = 2, SendRate = 15;

    class Client
    {
        public TcpClient Tcp;
        public string Id, Name;
    }

    readonly TcpListener listener = new(IPAddress.Loopback, 6062);
    readonly List<Client> clients = new();
    int lastId;

    public static void Main()
    {
        new GameServer().Start();
        Console.WriteLine("Game server stand-in listening on 127.0.0.1:6062; Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        _ = Accept();
    }

    public void Stop()
    {
        listener.Stop();
        lock (clients)
            clients.ForEach(c => c.Tcp.Close());
    }

    async Task Accept()
    {
        try
        {
            while (true)
                _ = Serve(new Client { Tcp = await listener.AcceptTcpClientAsync() });
        }
        catch (Exception) { } // the listener was stopped
    }

    async Task Serve(Client client)
    {
        lock (clients)
            clients.Add(client);
        var pending = new List<byte>();
        var buffer = new byte[4096];
        try
        {
            int read;
            while ((read = await client.Tcp.GetStream().ReadAsync(buffer)) > 0)
            {
                // TCP splits and joins packets as it likes: each is taken once its length byte's
                // count of bytes has arrived.
                pending.AddRange(buffer.Take(read));
                while (pending.Count > 0 && pending.Count > pending[0])
                {
                    byte[] packet = pending.GetRange(1, pending[0]).ToArray();
                    pending.RemoveRange(0, packet.Length + 1);
                    lock (clients)
                        Handle(client, packet);
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Client " + client.Id + ": " + e.Message);
        }
        client.Tcp.Close();
        lock (clients)
        {
            clients.Remove(client);
            if (client.Name != null)
                Broadcast(client, Packet(77, Text(client.Id)));
        }
    }

    void Handle(Client client, byte[] packet)
    {
        switch (packet[0])
        {
            case 204:
                if (packet[1] == Version)
                    Send(client, new byte[] { 205, SendRate });
                else
                {
                    Send(client, Packet(0, Text("Version " + packet[1] + " is not supported; this server speaks version " + Version + ".")));
                    client.Tcp.Close();
                }
                break;
            case 205:
                client.Name = Encoding.UTF8.GetString(packet, 2, packet[1]);
                client.Id = (++lastId).ToString();
                Console.WriteLine("Client " + client.Id + " is " + client.Name + ".");
                var others = clients.Where(c => c.Name != null && c != client).ToList();
                Send(client, Packet(207, BitConverter.GetBytes(others.Count), others.SelectMany(c => Text(c.Id).Concat(Text(c.Name)))));
                Broadcast(client, Packet(202, Text(client.Id), Text(client.Name)));
                break;
            case 114:
                Broadcast(client, Packet(61, Text(client.Id), packet.Skip(1)));
                break;
            case 125:
                Broadcast(client, Packet(63, Text(client.Id), packet.Skip(1)));
                break;
        }
    }

    public static byte[] Text(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        return bytes.Prepend((byte)bytes.Length).ToArray();
    }

    public static byte[] Packet(byte type, params IEnumerable<byte>[] parts) => parts.SelectMany(p => p).Prepend(type).ToArray();

    void Broadcast(Client from, byte[] payload)
    {
        foreach (var client in clients.Where(c => c != from && c.Name != null))
            Send(client, payload);
    }

    static void Send(Client client, byte[] payload)
    {
        try
        {
            client.Tcp.GetStream().Write(BitConverter.GetBytes(payload.Length).Concat(payload).ToArray());
        }
        catch (Exception) { } // a client that went is told nothing
    }
}
