// Stand-in for the game client (bin/client.exe), delivered by the update stand-in.
// Runs until a file "zamknij" appears in its working folder; with KLIENT_AWARIA set it
// appends that text to crashreport.log there before it exits, as a crashed client would.
using System;
using System.IO;
using System.Threading;

static class Client
{
	static void Main()
	{
		while (!File.Exists("zamknij")) Thread.Sleep(200);
		File.Delete("zamknij");
		string awaria = Environment.GetEnvironmentVariable("KLIENT_AWARIA");
		if (!String.IsNullOrEmpty(awaria)) File.AppendAllText("crashreport.log", awaria + "\n");
	}
}
