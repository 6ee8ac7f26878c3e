/// <summary>
/// Compile-time server settings. DiscordPresence reads Name, Website and DiscordAppId and skips its
/// work while DiscordAppId is empty or starts with "%%". CrashReport skips its work the same way on
/// Website.
/// </summary>
internal static class Config
{
    public const string Name       = "Avalon 15.25";
    public const string UpdateUrl  = "http://play.game-server.example:8080/templates/otsdark/aktualizacje-1525/"; // per-version update dir
    public const string Host       = "play.game-server.example"; // server ip/hostname
    public const int    StatusPort = 7171;     // status/login port
    public const string ClientExe  = "bin\\client.exe";     // game client, relative to the install folder
    public const string Website    = "https://game-server.example/"; // server website (Discord Rich Presence button)
    public const string DiscordAppId = "%%DISCORD_APP_ID%%"; // this client's own Discord application id
    public const string KeepIfExists = "minimap/"; // paths relative to bin/, trailing "/" = whole folder
}
