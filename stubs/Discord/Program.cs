// Stand-in for the Discord client, which can't run here. It serves Discord's IPC socket
// $XDG_RUNTIME_DIR/discord-ipc-0: it answers the handshake with READY, prints the activity
// of each SET_ACTIVITY as one JSON line and answers it.
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

var path = Path.Combine(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? "/tmp", "discord-ipc-0");
File.Delete(path);
using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
listener.Bind(new UnixDomainSocketEndPoint(path));
listener.Listen();
while (true)
{
    using var stream = new NetworkStream(listener.Accept(), true);
    var reader = new BinaryReader(stream);
    try
    {
        // Each frame is an opcode, a length and that many bytes of JSON; opcode 2 closes.
        for (int op; (op = reader.ReadInt32()) != 2;)
        {
            var frame = JsonNode.Parse(reader.ReadBytes(reader.ReadInt32()))!;
            if (op == 0)
                Send(stream, new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = "READY", ["data"] = new JsonObject { ["v"] = 1, ["user"] = new JsonObject { ["id"] = "1", ["username"] = "player" } } });
            else if (op == 1)
            {
                var activity = frame["args"]?["activity"];
                Console.WriteLine(activity?.ToJsonString());
                Send(stream, new JsonObject { ["cmd"] = frame["cmd"]?.DeepClone(), ["nonce"] = frame["nonce"]?.DeepClone(), ["data"] = activity?.DeepClone() });
            }
        }
    }
    catch (Exception e) when (e is EndOfStreamException or IOException) { }
}

static void Send(Stream stream, JsonNode payload)
{
    // The frame goes in one write: the client drops a frame that arrives in pieces.
    var body = Encoding.UTF8.GetBytes(payload.ToJsonString());
    var frame = new MemoryStream();
    var writer = new BinaryWriter(frame);
    writer.Write(1);
    writer.Write(body.Length);
    writer.Write(body);
    stream.Write(frame.ToArray());
}
