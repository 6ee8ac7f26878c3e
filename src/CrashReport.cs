/*
 * Prepare records the crash log's path and size before the game starts. SendAfterExit waits for
 * the game to exit and, if the log grew, posts up to 6000 bytes of the new text as JSON. Both use
 * the static file and startLength fields, so without Prepare, file stays null and nothing is sent.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

// Reports a client crash (the client's crashreport.log) to the server's
// support area.
internal static class CrashReport
{
    private static string file;
    private static long startLength;

    // Called before starting the client: remember the crash log's current size
    // so only what this session added is considered.
    public static void Prepare(string bin)
    {
        try
        {
            file = Path.Combine(bin, "crashreport.log");
            startLength = File.Exists(file) ? new FileInfo(file).Length : 0;
        }
        catch { file = null; }
    }

    /// <summary>
    /// Builds a quoted JSON string: quotes and backslashes are escaped, newlines and tabs become \n
    /// and \t, carriage returns are dropped and other control characters become spaces. For
    /// example, a"b followed by CR LF becomes "a\"b\n", and null gives "".
    /// </summary>
    private static string Json(string s)
    {
        StringBuilder b = new StringBuilder("\"");
        foreach (char c in s ?? "")
        {
            if (c == '"' || c == '\\') { b.Append('\\').Append(c); }
            else if (c == '\n') b.Append("\\n");
            else if (c == '\r') continue;
            else if (c == '\t') b.Append("\\t");
            else if (c < 0x20) b.Append(' ');
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    public static void SendAfterExit(System.Diagnostics.Process game)
    {
        if (game == null || file == null || string.IsNullOrEmpty(Config.Website) || Config.Website.StartsWith("%%")) return;
        try
        {
            if (!game.HasExited) game.WaitForExit();
            if (!File.Exists(file)) return;
            long len = new FileInfo(file).Length;
            if (len <= startLength) return;          // no crash during this session
            string tail;
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(startLength, SeekOrigin.Begin);
                // Reads from the log's old end onward, capped at 6000 bytes. With startLength 1000
                // and len 20000, it reads bytes 1000 to 6999, and the cap keeps the int cast in
                // range.
                int n = (int)Math.Min(len - startLength, 6000);
                byte[] buf = new byte[n];
                int read = fs.Read(buf, 0, n);
                tail = Encoding.UTF8.GetString(buf, 0, read).Trim();
            }
            if (tail.Length == 0) return;
            string body = "{\"typ\":\"awaria\"," +
                "\"wersja\":" + Json("Avalon (launcher)") + "," +
                "\"system\":" + Json(Environment.OSVersion.ToString() +
                    (Environment.Is64BitOperatingSystem ? " 64-bit" : "")) + "," +
                "\"postac\":\"\"," +
                "\"tresc\":" + Json(tail) + "}";
            // Sets TLS 1.2 for the whole process before the HTTPS upload.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                wc.UploadString(Config.Website + "klient-bledy", "POST", body);
            }
        }
        catch { /* best effort, never disturb the player */ }
    }
}
