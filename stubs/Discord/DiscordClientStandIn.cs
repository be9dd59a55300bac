// Stand-in for the Discord desktop client: the local IPC socket peer that the DiscordRichPresence library connects to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace DiscordStandIn
{
    /// <summary>One SET_ACTIVITY the plug-in sent, as the client received it.</summary>
    public sealed class RecordedActivity
    {
        public string ClientId;
        public string Details;
        public string State;
        public string LargeImageKey;
        public string LargeImageText;
        public string SmallImageKey;
        public string SmallImageText;
        public long? StartTimestamp;
        /// <summary>The activity object as sent (JSON), or null when the presence was cleared.</summary>
        public string Json;
    }

    /// <summary>
    /// Listens on discord-ipc-0 in the folder the library looks in (XDG_RUNTIME_DIR, TMPDIR, TMP, TEMP, else /temp),
    /// answers the handshake with READY, echoes each command back, and records every SET_ACTIVITY.
    /// </summary>
    public sealed class DiscordClientStandIn : IDisposable
    {
        private const int OpHandshake = 0, OpFrame = 1, OpClose = 2, OpPing = 3, OpPong = 4;

        private readonly List<RecordedActivity> activities = new List<RecordedActivity>();
        private Socket listener;
        private Thread acceptThread;
        private volatile bool stopping;

        public string SocketPath { get; private set; }

        /// <summary>Client ids received in handshakes, in order.</summary>
        public List<string> Handshakes { get; } = new List<string>();

        public List<RecordedActivity> Activities
        {
            get { lock (activities) return new List<RecordedActivity>(activities); }
        }

        public RecordedActivity LastActivity
        {
            get { lock (activities) return activities.Count > 0 ? activities[activities.Count - 1] : null; }
        }

        /// <summary>The folder the library reads, the same way it picks it.</summary>
        public static string IpcFolder()
        {
            foreach (var name in new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" })
            {
                string value = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrEmpty(value)) return value;
            }
            return "/temp";
        }

        /// <summary>Starts listening; folder defaults to <see cref="IpcFolder"/>.</summary>
        public void Start(string folder = null)
        {
            // Only discord-ipc-0 is served. The real client takes the first free name from
            // discord-ipc-0 to discord-ipc-9.
            SocketPath = Path.Combine(folder ?? IpcFolder(), "discord-ipc-0");
            if (File.Exists(SocketPath)) File.Delete(SocketPath);
            listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
            listener.Listen(4);
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "Discord stand-in" };
            acceptThread.Start();
        }

        /// <summary>Waits until at least count activities were received; true if they were.</summary>
        public bool WaitForActivities(int count, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < end)
            {
                lock (activities) if (activities.Count >= count) return true;
                Thread.Sleep(10);
            }
            lock (activities) return activities.Count >= count;
        }

        private void AcceptLoop()
        {
            while (!stopping)
            {
                Socket peer;
                try { peer = listener.Accept(); }
                catch { return; }
                new Thread(() => Serve(peer)) { IsBackground = true }.Start();
            }
        }

        private void Serve(Socket peer)
        {
            string clientId = null;
            try
            {
                using (var stream = new NetworkStream(peer, true))
                {
                    while (!stopping && ReadFrame(stream, out int op, out string payload))
                    {
                        using var doc = JsonDocument.Parse(payload);
                        var root = doc.RootElement;
                        switch (op)
                        {
                            case OpHandshake:
                                // Any client id is accepted, even a missing one, and the reply is
                                // always the same fixed READY with a made-up user. The real client
                                // checks the id and closes the connection when it does not know
                                // it.
                                clientId = root.TryGetProperty("client_id", out var id) ? id.ToString() : null;
                                lock (Handshakes) Handshakes.Add(clientId);
                                WriteFrame(stream, OpFrame, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"nonce\":null,\"data\":{\"v\":1," +
                                    "\"config\":{\"cdn_host\":\"cdn.discordapp.com\",\"api_endpoint\":\"//discord.com/api\",\"environment\":\"production\"}," +
                                    "\"user\":{\"id\":\"1\",\"username\":\"standin\",\"discriminator\":\"0\",\"avatar\":null}}}");
                                break;
                            case OpFrame:
                                string cmd = root.TryGetProperty("cmd", out var c) ? c.GetString() : null;
                                string nonce = root.TryGetProperty("nonce", out var n) ? n.ToString() : null;
                                string data = "null";
                                // Every command, known or not, is echoed back with its nonce and a
                                // null evt, and only SET_ACTIVITY is recorded. The real client
                                // answers commands it does not support with an ERROR event.
                                if (cmd == "SET_ACTIVITY" && root.TryGetProperty("args", out var args))
                                {
                                    // A missing or null activity is recorded as a cleared presence
                                    // with only ClientId set, and the reply's data stays null.
                                    var activity = args.TryGetProperty("activity", out var a) && a.ValueKind == JsonValueKind.Object ? a : default;
                                    Record(clientId, activity);
                                    if (activity.ValueKind == JsonValueKind.Object) data = activity.GetRawText();
                                }
                                WriteFrame(stream, OpFrame, "{\"cmd\":" + JsonSerializer.Serialize(cmd) + ",\"evt\":null,\"nonce\":" +
                                    JsonSerializer.Serialize(nonce) + ",\"data\":" + data + "}");
                                break;
                            case OpPing:
                                WriteFrame(stream, OpPong, payload);
                                break;
                            case OpClose:
                                return;
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        private void Record(string clientId, JsonElement activity)
        {
            var rec = new RecordedActivity { ClientId = clientId };
            if (activity.ValueKind == JsonValueKind.Object)
            {
                rec.Json = activity.GetRawText();
                rec.Details = Str(activity, "details");
                rec.State = Str(activity, "state");
                if (activity.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Object)
                {
                    rec.LargeImageKey = Str(assets, "large_image");
                    rec.LargeImageText = Str(assets, "large_text");
                    rec.SmallImageKey = Str(assets, "small_image");
                    rec.SmallImageText = Str(assets, "small_text");
                }
                if (activity.TryGetProperty("timestamps", out var ts) && ts.ValueKind == JsonValueKind.Object
                    && ts.TryGetProperty("start", out var start) && start.ValueKind == JsonValueKind.Number)
                    rec.StartTimestamp = start.GetInt64();
            }
            lock (activities) activities.Add(rec);
        }

        private static string Str(JsonElement obj, string name)
            => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        private static bool ReadFrame(Stream stream, out int op, out string payload)
        {
            op = 0;
            payload = null;
            var header = new byte[8];
            if (!ReadExactly(stream, header)) return false;
            op = BitConverter.ToInt32(header, 0);
            var body = new byte[BitConverter.ToInt32(header, 4)];
            if (!ReadExactly(stream, body)) return false;
            payload = Encoding.UTF8.GetString(body);
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        private static void WriteFrame(Stream stream, int op, string payload)
        {
            byte[] body = Encoding.UTF8.GetBytes(payload);
            var frame = new byte[8 + body.Length];
            BitConverter.GetBytes(op).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        public void Dispose()
        {
            stopping = true;
            try { listener?.Close(); } catch { }
            if (SocketPath != null && File.Exists(SocketPath)) File.Delete(SocketPath);
        }
    }
}
