/*
 * Keeps a TCP connection to a game server on port 6062. A receive loop copies raw chunks into a
 * concurrent queue, and Update drains that queue on the main thread. There it reassembles the
 * length-prefixed packets, branches on each packet's type byte, and keeps the shared name table
 * and MPRenderer in step. Outgoing packets use a different framing: one length byte, then a type
 * byte and the body. After connecting, the client sends a 204 hello. A 205 packet makes it answer
 * with its username, and a 207 or 202 packet sets _ready. From then on Update sends the local
 * player's state UpdateRate times per second, or a single 125 packet when the player starts dying.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;

public class Multiplayer : MonoBehaviour
{
    /// <summary>
    /// Overwritten by each Awake, so the last component to wake is the one reached through this
    /// field.
    /// </summary>
    public static Multiplayer instance;

    public TextMeshProUGUI dbg;
    public string targetIP = "localhost";
    public float lastUpdate = 0f;
    /// <summary>
    /// Maps client ids to display names. It is filled from 207 and 202 packets and read by
    /// PlayerAnimator. It is static, so it outlives this component, and TryAdd keeps the first name
    /// stored for a repeated id.
    /// </summary>
    public static Dictionary<string, string> clientNames = new();
    /// <summary>
    /// Outgoing state packets per second, replaced by the second byte of a 205 packet. At 15 the
    /// send interval is about 0.067 s, and a value of 0 makes the interval infinite, so no state is
    /// sent.
    /// </summary>
    public static int UpdateRate = 15;

    private TcpClient client;
    private NetworkStream stream;
    /// <summary>
    /// Reused by every read in ReceivePacketsAsync, which is why each read is copied out before it
    /// is queued.
    /// </summary>
    private byte[] buffer = new byte[8192];
    /// <summary>
    /// Carries raw read chunks from the receive loop to Update; chunk boundaries need not line up
    /// with packet boundaries.
    /// </summary>
    private readonly ConcurrentQueue<byte[]> receivedMessages = new ConcurrentQueue<byte[]>();
    private byte[] partial = new byte[0]; // the start of a packet that the last chunk cut off

    /// <summary>
    /// Set once the connection succeeds and cleared on a closed read, a read error or quit. The
    /// receive loop stops and SendMessageToServer refuses to write while it is false.
    /// </summary>
    private bool _connected = false;
    /// <summary>
    /// Set by a 207 or 202 packet and never cleared in this class; until it is set, Update sends no
    /// state packets.
    /// </summary>
    private bool _ready = false; // i am ready
    /// <summary>
    /// Limits the death packet to one per death: it is set when that packet goes out and cleared by
    /// the next regular state packet.
    /// </summary>
    private bool wasdying;

    public bool Connected { get { return _connected; } }

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Fire-and-forget entry point; ConnectToServer catches its own exceptions.
    /// </summary>
    async public void TryConnect()
    {
        await ConnectToServer();
    }

    /// <summary>
    /// Advances before each read, so the element the enumerator is on is not included. Example:
    /// sitting on index 3 with count 2, it returns elements 4 and 5 and is left on 5.
    /// </summary>
    private static byte[] GetRangeFromEnumerator(ref System.Collections.IEnumerator enumerator, int count)
    {
        var arr = new byte[count];
        for (int i = 0; i < count; i++)
        {
            enumerator.MoveNext();
            arr[i] = (byte)(enumerator.Current);
        }
        return arr;
    }

    /// <summary>
    /// Takes the current element plus the next count-1, ending on the last one taken; count must be
    /// at least 1. Update uses this for the length prefix because its loop's MoveNext has already
    /// stepped onto the prefix's first byte.
    /// </summary>
    private static byte[] GetRangeFromEnumeratorInclusive(ref System.Collections.IEnumerator enumerator, int count)
    {
        var arr = new byte[count];
        arr[0] = (byte)enumerator.Current;
        for (int i = 0; i < count-1; i++)
        {
            enumerator.MoveNext();
            arr[i+1] = (byte)(enumerator.Current);
        }
        return arr;
    }

    /// <summary>
    /// end is inclusive, so start 2 and end 5 give 4 bytes; end = start - 1 gives an empty array.
    /// </summary>
    private static byte[] GetRange(ref byte[] arr, int start, int end)
    {
        var length = (end - start) + 1;
        var result = new byte[length];
        for (int i = 0; i < length; i++)
        {
            result[i] = arr[start + i];
        }
        return result;
    }

    /// <summary>
    /// Appends a 16-byte state body: x, y and vertical velocity as 4-byte floats from BitConverter,
    /// then the airborne, landed, emoted and jumped flags as one 0 or 1 byte each.
    /// </summary>
    private static void InsertPlayerData(ref List<byte> msg)
    {

        Vector2 playerPos = PlayerScript.instance.transform.position;
        msg.AddRange(BitConverter.GetBytes(playerPos.x));
        msg.AddRange(BitConverter.GetBytes(playerPos.y));
        var player = PlayerScript.instance;
        msg.AddRange(BitConverter.GetBytes(player.velocity.y));
        msg.Add((byte)(player.Airborne ? 1 : 0));
        msg.Add((byte)(player.hasLanded ? 1 : 0));
        msg.Add((byte)(player.hasEmoted ? 1 : 0));
        msg.Add((byte)(player.hasJumped ? 1 : 0));

        // The one-shot flags are cleared once written, so each landing, emote or jump rides in a
        // single state packet; the death packet does not clear them.
        player.hasEmoted = false;
        player.hasLanded = false;
        player.hasJumped = false;
    }

    /// <summary>
    /// Drains everything the receive task queued since the last frame; each chunk may hold several
    /// packets, each framed as a 4-byte little-endian length followed by that many payload bytes,
    /// and a packet may be cut across two chunks.
    /// </summary>
    private void Update()
    {
        // Process received messages on the main thread
        while (receivedMessages.TryDequeue(out var chunk))
        {
            // The leftover from the last chunk goes in front of the new one and is then emptied;
            // it is set again below only if this chunk also ends mid-packet.
            var message = new byte[partial.Length + chunk.Length];
            partial.CopyTo(message, 0);
            chunk.CopyTo(message, partial.Length);
            partial = new byte[0];
            var en = message.GetEnumerator();
            // offset counts consumed bytes for the bounds checks while en reads the bytes, and the
            // two must move together. Example: the 9 bytes [3,0,0,0,a,b,c,2,0] yield payload
            // a,b,c, and then 2 bytes remain, which is under 4, so [2,0] become partial.
            int offset = 0;
            while (en.MoveNext())
            {
                // With less than the 4-byte length prefix left, the rest waits for the next chunk.
                if (message.Length - offset < 4)
                {
                    partial = GetRange(ref message, offset, message.Length - 1);
                    break;
                }
                // The enumerator ends on the prefix's last byte, so the payload read below starts
                // right after it.
                var endPoint = BitConverter.ToInt32(GetRangeFromEnumeratorInclusive(ref en, 4));
                offset += 4;
                // A length below one abandons the rest of the chunk, since the next boundary can no
                // longer be found.
                if (endPoint < 1)
                {
                    Debug.LogWarning("Received a packet with an invalid length: " + endPoint);
                    break;
                }
                // A payload running past the end of the chunk waits, with its prefix, for the next.
                if (endPoint > message.Length - offset)
                {
                    // offset - 4 steps back over the prefix that was just counted, so the whole
                    // packet is kept.
                    partial = GetRange(ref message, offset - 4, message.Length - 1);
                    break;
                }
                // offset moves before parsing, so a payload that throws still counts as consumed
                // and the loop goes on at the next packet.
                offset += endPoint;
                try
                {
                    var msg = GetRangeFromEnumerator(ref en, endPoint);
                    // Bodies are parsed at fixed offsets. A payload that is too short throws, and
                    // the catch below logs it; unknown type bytes are ignored.
                    switch (msg[0])
                    {
                        // kick off for not complying
                        case 0:
                            {
                                Debug.LogWarning("Server is not satisfied.");
                                // Body is type, reason length, then that many UTF-8 bytes.
                                var reasonLength = msg[1];
                                Debug.LogWarning(Encoding.UTF8.GetString(GetRange(ref msg, 2, reasonLength + 1)));
                                client.Close();
                                break;
                            }
                        // server wants your username
                        case 205:
                            {
                                Debug.Log("Server wants your username.");
                                UpdateRate = msg[1];

                                List<byte> nameMsg = new();
                                string username = Environment.UserName;

                                nameMsg.Add(205);
                                // The length byte counts the UTF-8 bytes written, not characters.
                                nameMsg.Add((byte)Encoding.UTF8.GetByteCount(username));
                                nameMsg.AddRange(Encoding.UTF8.GetBytes(username));

                                // Example: a 5-byte name gives [205, 5, name...], which is 7
                                // bytes, so the packet becomes [7, 205, 5, name...]. Both length
                                // fields are single bytes, so the body must stay under 256 bytes.
                                nameMsg.Insert(0, (byte)(nameMsg.Count));
                                SendMessageToServer(nameMsg.ToArray());
                                break;
                            }
                        // server has loaded
                        case 207:
                            {
                                Debug.Log("Successfully connected!");
                                // Body is type, a 4-byte user count, then per user an id length,
                                // the id, a name length and the name. index counts bytes past the
                                // count field, so +5 skips the type and count. Example: id "ab"
                                // and name "cat" put idLength at 5, the id at 6..7 and nameLength
                                // at 8, and index becomes 7, so the next entry starts at byte 12.
                                var usersOnline = BitConverter.ToInt32(GetRange(ref msg, 1, 4));
                                Debug.Log("Received " + usersOnline + " connected " + (usersOnline == 1 ? "username." : "usernames."));
                                int index = 0;
                                for (int i = 0; i < usersOnline; i++)
                                {
                                    var idLength = msg[index + 5];
                                    string clientId = Encoding.UTF8.GetString(GetRange(ref msg, index + 6, index + 5 + idLength));
                                    var nameIndex = index + 6 + idLength;
                                    var nameLength = msg[nameIndex];
                                    string name = Encoding.UTF8.GetString(GetRange(ref msg, nameIndex + 1, nameIndex + nameLength));
                                    index += idLength + nameLength + 2;

                                    // TryAdd leaves an existing name in place for an id that is
                                    // already known.
                                    clientNames.TryAdd(clientId, name);
                                }
                                _ready = true;
                                break;
                            }
                        case 202:
                            {
                                Debug.Log("Received a new connected username.");
                                // One roster entry with the same layout as in a 207 packet,
                                // starting right after the type byte.
                                var idLength = msg[1];
                                string clientId = Encoding.UTF8.GetString(GetRange(ref msg, 2, 1 + idLength));
                                var nameIndex = 2 + idLength;
                                var nameLength = msg[nameIndex];
                                string name = Encoding.UTF8.GetString(GetRange(ref msg, nameIndex + 1, nameIndex + nameLength));

                                clientNames.TryAdd(clientId, name);

                                // Sets _ready as well, so state sending can start from this packet
                                // without a 207.
                                _ready = true;
                                break;
                            }
                        case 77:
                            {
                                // Body is just the id. Removing an id the dictionary lacks has no
                                // effect on it.
                                var idLength = msg[1];
                                string clientId = Encoding.UTF8.GetString(GetRange(ref msg, 2, idLength + 1));

                                Debug.Log("Client ID " + clientId + " disconnected.");
                                
                                // find and remove this client from the list

                                clientNames.Remove(clientId);
                                MPRenderer.RemoveClient(clientId);
                                break;
                            }
                        case 61:
                            {
                                // Body is type, id length, id, then x, y and vertical velocity as
                                // floats and four flag bytes. With idLength 3, x is at 5..8, y at
                                // 9..12, velocity at 13..16 and the flags at 17..20. A flag is
                                // true only for a value of exactly 1.
                                var idLength = msg[1];
                                string clientId = Encoding.UTF8.GetString(GetRange(ref msg, 2, idLength + 1));
                                float xpos = BitConverter.ToSingle(GetRange(ref msg, idLength + 2, idLength + 5)),
                                    ypos = BitConverter.ToSingle(GetRange(ref msg, idLength + 6, idLength + 9)),
                                    velY = BitConverter.ToSingle(GetRange(ref msg, idLength + 10, idLength + 13));

                                bool airborne = msg[idLength + 14] == 1;
                                bool landed = msg[idLength + 15] == 1;
                                bool emoted = msg[idLength + 16] == 1;
                                bool jumped = msg[idLength + 17] == 1;

                                MPRenderer.WriteData(clientId, new MPData
                                    {
                                        position = new Vector2(xpos, ypos), velocityY = velY,
                                        airborne = airborne, landed = landed, emoted = emoted, jumped = jumped
                                    }
                                ); 
                                break;
                            }
                        case 63:
                            {
                                // Body is type, id length, id, then x and y floats and one
                                // death-sound flag byte.
                                var idLength = msg[1];
                                string clientId = Encoding.UTF8.GetString(GetRange(ref msg, 2, idLength + 1));
                                float xpos = BitConverter.ToSingle(GetRange(ref msg, idLength + 2, idLength + 5)),
                                    ypos = BitConverter.ToSingle(GetRange(ref msg, idLength + 6, idLength + 9));

                                bool shouldPlayDeathSound = msg[idLength + 10] == 1;

                                MPRenderer.KillPlayer(clientId, xpos, ypos, shouldPlayDeathSound);
                                break;
                            }
                        default: break;
                    }
                }
                catch (Exception e)
                {
                    // Catching per packet lets the rest of the chunk still be processed after one
                    // bad packet.
                    Debug.LogWarning(e);
                }
            }
        }


        // Refreshed every frame, whether or not anything arrived.
        dbg.text = string.Format("Connected: {0}\nConnected clients: {1}", _connected.ToString(), MPRenderer.ClientCount);
        // MARK: Packet Sending
        if (_ready && Time.realtimeSinceStartup - lastUpdate > 1f / UpdateRate && !PlayerScript.instance.dying)
        {
            lastUpdate = Time.realtimeSinceStartup;
            wasdying = false;

            List<byte> message = new List<byte>();

            message.Add(114);
            InsertPlayerData(ref message);
            

            // The type byte plus the 16-byte body make 17 elements, so the packet is [17, 114,
            // body...].
            message.Insert(0, (byte)(message.Count));
            SendMessageToServer(message.ToArray());
        } else if (PlayerScript.instance.dying && !wasdying)
        {
            // Sent on the first frame dying is seen, whether or not _ready is set.
            wasdying = true;

            List<byte> message = new List<byte>();
            message.Add(125);

            Vector2 pos = PlayerScript.instance.transform.position;
            message.AddRange(BitConverter.GetBytes(pos.x));
            message.AddRange(BitConverter.GetBytes(pos.y));

            message.Add((byte)(PlayerScript.instance.shouldPlayDeathSound ? 1 : 0));

            // The type byte, two floats and the flag make 10 bytes, so the length byte is 10.
            message.Insert(0, (byte)(message.Count));
            SendMessageToServer(message.ToArray());
        }
    }

    /// <summary>
    /// partial and _connected are set before the receive loop starts because that loop exits at
    /// once while _connected is false, and sends are refused until it is true.
    /// </summary>
    async private Task ConnectToServer()
    {
        try
        {
            client = new TcpClient();
            await client.ConnectAsync(this.targetIP, 6062); // Connect to server
            stream = client.GetStream();
            partial = new byte[0]; // nothing left over from an earlier connection
            _connected = true;
            Debug.Log("Connected to Server!");

            // Start listening for server data
            ReceivePacketsAsync();
            // Not awaited, so the loop runs on while this method goes on to send the hello.
            SendMessageToServer(new byte[] { 2, 204, 2 });
        }
        catch (Exception e)
        {
            Debug.LogError("Exception: " + e.Message);
            client?.Close();
        }
    }

    private static byte[] GetRangeFromEnumerator(ref IEnumerator<byte> enumerator, int count)
    {
        var arr = new byte[count];
        for (int i = 0; i < count; i++)
        {
            enumerator.MoveNext();
            arr[i] = enumerator.Current;
        }
        return arr;
    }

    /// <summary>
    /// Each read returns however many bytes arrived, up to 8192, with no regard to packet edges, so
    /// all framing is left to Update. A read of 0 bytes means the server closed the connection.
    /// </summary>
    async private Task ReceivePacketsAsync()
    {
        try
        {
            while (_connected)
            {
                int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                if (bytesRead == 0)
                {
                    Debug.Log("Server has disconnected.");
                    _connected = false;
                    client.Close();
                    break;
                }

                byte[] dataArr = new byte[bytesRead];
                // The copy is needed because the next read overwrites buffer.
                Buffer.BlockCopy(buffer, 0, dataArr, 0, bytesRead);
                // Queue data to process on the main thread
                receivedMessages.Enqueue(dataArr);
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Exception in receiving data: " + e.Message);
            _connected = false;
        }
    }

    /// <summary>
    /// Writes the bytes exactly as given, so callers must add the length byte first. When not
    /// connected it logs and returns; a write error is logged, not rethrown.
    /// </summary>
    async public void SendMessageToServer(byte[] data)
    {
        if (!_connected)
        {
            Debug.LogWarning("Not connected to the server.");
            
            return;
        }
        try
        {
            await stream.WriteAsync(data, 0, data.Length);
        }
        catch (Exception e)
        {
            Debug.LogError("Exception in sending data: " + e.Message);
        }
    }

    private void OnApplicationQuit()
    {
        if (_connected)
        {
            // Clearing _connected first stops the receive loop from starting another read.
            _connected = false;
            stream.Close();
            client.Close();
        }
    }
}
