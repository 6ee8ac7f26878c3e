/*
 * Keeps the game's Discord activity shown by talking to the local Discord client over a named pipe
 * with length-prefixed JSON frames. Run checks the game process every 15 seconds and, whenever no
 * connected pipe exists, calls Connect. Connect tries each pipe index, sends a handshake and then
 * a SET_ACTIVITY command, and reads one reply after each. Send and Read both use the shared static
 * pipe, so Connect assigns it before calling either.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

// Connects the launcher to the local Discord client's IPC pipe and sets the
// Rich Presence activity (server name, link to the server website).
internal static class DiscordPresence
{
    private static NamedPipeClientStream pipe;

    /// <summary>
    /// Each frame is a 4-byte opcode, a 4-byte payload length (both in machine byte order) and then
    /// the UTF-8 payload; for example, op 1 with a 50-byte payload gives a 58-byte frame.
    /// </summary>
    private static void Send(int op, string json)
    {
        byte[] payload = Encoding.UTF8.GetBytes(json);
        byte[] frame = new byte[8 + payload.Length];
        BitConverter.GetBytes(op).CopyTo(frame, 0);
        BitConverter.GetBytes(payload.Length).CopyTo(frame, 4);
        payload.CopyTo(frame, 8);
        pipe.Write(frame, 0, frame.Length);
        pipe.Flush();
    }

    /// <summary>
    /// A pipe read may return fewer bytes than asked, so this loops until the 8-byte header and
    /// then the whole body have arrived. The body is discarded, so this only waits for a reply, and
    /// it throws IOException if the pipe closes first.
    /// </summary>
    private static void Read()
    {
        byte[] header = new byte[8];
        int got = 0;
        while (got < 8)
        {
            int n = pipe.Read(header, got, 8 - got);
            if (n <= 0) throw new IOException("closed");
            got += n;
        }
        int len = BitConverter.ToInt32(header, 4);
        byte[] body = new byte[Math.Max(0, len)];
        got = 0;
        while (got < len)
        {
            int n = pipe.Read(body, got, len - got);
            if (n <= 0) throw new IOException("closed");
            got += n;
        }
    }

    private static string Esc(string s)
    {
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static bool Connect(int pid, long startTime)
    {
        // Tries discord-ipc-0 through discord-ipc-9 with a 300 ms connect timeout each. Any
        // failure (no pipe, a closed reply or a bad URI) disposes the stream and moves on to the
        // next index.
        for (int i = 0; i < 10; i++)
        {
            try
            {
                NamedPipeClientStream s = new NamedPipeClientStream(".", "discord-ipc-" + i,
                    PipeDirection.InOut);
                s.Connect(300);
                pipe = s;
                Send(0, "{\"v\":1,\"client_id\":\"" + Esc(Config.DiscordAppId) + "\"}");
                Read();
                string host = new Uri(Config.Website).Host;
                string activity =
                    "{\"details\":\"" + Esc(Config.Name) + " - Tibia 15.25\"," +
                    "\"state\":\"" + Esc(host) + "\"," +
                    "\"timestamps\":{\"start\":" + startTime + "}," +
                    "\"assets\":{\"large_image\":\"discord-logo\"," +
                    "\"large_text\":\"" + Esc(Config.Name) + "\"}," +
                    "\"buttons\":[{\"label\":\"Zagraj na " + Esc(Config.Name) +
                    "\",\"url\":\"" + Esc(Config.Website) + "\"}]}";
                Send(1, "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + pid +
                    ",\"activity\":" + activity + "},\"nonce\":\"" + Guid.NewGuid() + "\"}");
                Read();
                return true;
            }
            catch
            {
                try { if (pipe != null) pipe.Dispose(); } catch { }
                pipe = null;
            }
        }
        return false;
    }

    public static void Run(Process game)
    {
        if (game == null || string.IsNullOrEmpty(Config.DiscordAppId) || Config.DiscordAppId.StartsWith("%%")) return;
        // Unix seconds, computed once so that every reconnect sends the same start timestamp.
        long startTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        while (true)
        {
            try { if (game.HasExited) break; } catch { break; }
            // A pipe that has dropped is disposed, and a fresh connection is tried on this pass.
            if (pipe == null || !pipe.IsConnected)
            {
                if (pipe != null)
                {
                    try { pipe.Dispose(); } catch { }
                    pipe = null;
                }
                Connect(game.Id, startTime);
            }
            game.WaitForExit(15000);
        }
        try { if (pipe != null) pipe.Dispose(); } catch { }
    }
}
