/*
 * Tests the game's multiplayer client against either a real GameServer or a TcpListener that the
 * test runs itself. Each test steps the engine with Play's Frames and Until. Console output goes
 * to a StringWriter, so logged messages and played sounds can be asserted. Another client writes
 * packets behind a one-byte length, while the game and Receive use a four-byte length. Dispose
 * quits the engine and stops any server or listener the test opened.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;
using static Play;

public class MultiplayerTests : IDisposable
{
    readonly Level level = new();
    readonly StringWriter console = new();

    public MultiplayerTests()
    {
        // Without this redirect, the "Sound:" and log lines asserted below would not reach the
        // console writer.
        Console.SetOut(console);
    }

    GameServer server;
    TcpListener listener;

    public void Dispose()
    {
        Engine.Quit();
        // The null checks are needed because a test may open neither a server nor a listener.
        server?.Stop();
        listener?.Stop();
    }

    /// <summary>The test speaks for the server: the game connects to it.</summary>
    NetworkStream AcceptTheGame()
    {
        listener = new TcpListener(IPAddress.Loopback, 6062);
        // The listener must be started before TryConnect so that the game's connection is there to
        // accept.
        listener.Start();
        level.Multiplayer.TryConnect();
        TcpClient game = listener.AcceptTcpClient();
        Until(() => level.Multiplayer.Connected);
        return game.GetStream();
    }

    /// <summary>
    /// The one-byte length only holds packets under 256 bytes. For example, Sent(204, 2) gives {2,
    /// 204, 2}.
    /// </summary>
    static byte[] Sent(params byte[] packet) => packet.Prepend((byte)packet.Length).ToArray();

    /// <summary>
    /// BitConverter writes the length in host byte order. On a little-endian machine, Frame(61, 5)
    /// gives {2, 0, 0, 0, 61, 5}.
    /// </summary>
    static byte[] Frame(params byte[] payload) => BitConverter.GetBytes(payload.Length).Concat(payload).ToArray();

    /// <summary>Steps the game until the stream brings a packet of one of these types.</summary>
    static byte[] Receive(NetworkStream stream, params byte[] types)
    {
        var reader = new BinaryReader(stream);
        byte[] packet = null;
        // Each available packet is read whole. Packets of other types are consumed and dropped,
        // and the first byte is the type.
        Until(() => stream.DataAvailable && types.Contains((packet = reader.ReadBytes(reader.ReadInt32()))[0]));
        return packet;
    }

    [Fact]
    public void PlaysWithAnotherClientThroughTheServer()
    {
        server = new GameServer();
        server.Start();
        level.Multiplayer.TryConnect();
        Until(() => console.ToString().Contains("Successfully connected!"));
        Assert.Equal("Connected: True\nConnected clients: 0", level.Multiplayer.dbg.text);

        using var other = new TcpClient("localhost", 6062);
        NetworkStream stream = other.GetStream();
        stream.Write(Sent(204, 2));
        Assert.Equal(new byte[] { 205, 15 }, Receive(stream, 205));
        stream.Write(Sent(GameServer.Packet(205, GameServer.Text("jürgen"))));
        // The Int32 starts after the type byte.
        Assert.Equal(1, BitConverter.ToInt32(Receive(stream, 207), 1));

        // The game's state reaches the other client, and its death once.
        byte[] gameState = Receive(stream, 61);
        // This reads the float after as many bytes as byte 1 gives, past the first two bytes.
        Assert.Equal(0f, BitConverter.ToSingle(gameState, 2 + gameState[1]));
        level.Player.transform.position = new Vector2(8f, -11f);
        Receive(stream, 63);
        // The next packet of either type is a 61, so the 63 came only once.
        Assert.Equal(61, Receive(stream, 61, 63)[0]);

        byte[] state = GameServer.Packet(114, BitConverter.GetBytes(1.5f), BitConverter.GetBytes(0.25f), new byte[7], new byte[] { 1 });
        stream.Write(Sent(state));
        Until(() => MPRenderer.ClientCount == 1);
        Assert.Contains("Sound: Remote Player jump", console.ToString());
        GameObject remote = level.Renderer.Players.Values.Single();
        Assert.Equal(new Vector3(1.5f, 0.25f, 0f), remote.transform.position);
        Assert.Equal("jürgen", remote.GetComponent<PlayerAnimator>().MPUsername.text);

        stream.Write(Sent(GameServer.Packet(125, BitConverter.GetBytes(2f), BitConverter.GetBytes(0.25f), new byte[] { 1 })));
        // Packet 125 hides the remote player, and resending its state shows it again.
        Until(() => !remote.activeSelf);
        Assert.Contains("Sound: Remote Player hazard", console.ToString());
        stream.Write(Sent(state));
        Until(() => remote.activeSelf);

        other.Close();
        Until(() => MPRenderer.ClientCount == 0);
        Assert.DoesNotContain(remote, Engine.Objects);
    }

    [Fact]
    public void StatesTakenInOneFramePlayEachJump()
    {
        // Both states for id "1" arrive before one frame, and the jump in the first must still
        // play.
        MPRenderer.WriteData("1", new MPData { jumped = true });
        MPRenderer.WriteData("1", new MPData());
        Frames(1);
        Assert.Contains("Sound: Remote Player jump", console.ToString());
    }

    [Fact]
    public void RefusalIsLoggedAndClosesTheConnection()
    {
        AcceptTheGame().Write(Frame(GameServer.Packet(0, GameServer.Text("Too old"))));
        Until(() => !level.Multiplayer.Connected);
        Assert.Contains("Too old", console.ToString());
    }

    [Fact]
    public void BadPacketsAreDroppedAndTheNextOnesStillRead()
    {
        NetworkStream stream = AcceptTheGame();
        byte[] User(string id, string name) => Frame(GameServer.Packet(202, GameServer.Text(id), GameServer.Text(name)));

        // A packet cut across reads, in its length and in its payload, is joined again.
        foreach (byte[] part in User("split", "whole").Chunk(3))
        {
            stream.Write(part);
            // The pause makes each three-byte chunk arrive separately, cutting both the four-byte
            // length and the payload.
            Thread.Sleep(20);
            Frames(1);
        }
        Until(() => Multiplayer.clientNames.ContainsKey("split"));
        // A length of zero drops the rest of its chunk.
        stream.Write(BitConverter.GetBytes(0).Concat(User("bad1", "lost")).ToArray());
        Until(() => console.ToString().Contains("invalid length"));
        // A packet that throws leaves the next one aligned.
        stream.Write(Frame(61, 5).Concat(User("bad2", "found")).ToArray());
        Until(() => Multiplayer.clientNames.ContainsKey("bad2"));
        Assert.Equal("found", Multiplayer.clientNames["bad2"]);
        Assert.False(Multiplayer.clientNames.ContainsKey("bad1"));
    }
}
