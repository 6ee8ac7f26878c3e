/*
 * Runs the launcher window, then blocks on Discord presence until the process left in Game exits,
 * then reports any crash; if Game is null, both calls return at once.
 */
using System;
using System.Windows.Forms;

internal static class Program
{
    public static System.Diagnostics.Process Game;

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherForm());
        // Show Discord presence for the running game until it exits.
        DiscordPresence.Run(Game);
        // If the game wrote a crash log, send it to the support site.
        CrashReport.SendAfterExit(Game);
    }
}
