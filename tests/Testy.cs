// Tests of the launcher's jobs against the stand-ins in stubs/ (run by tests/run.sh under Xvfb).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Test runner with no framework: Main finds every static non-public method whose name starts with
/// "Test" and runs it. The remaining static methods are helpers for starting servers, starting the
/// launcher and reading or driving its window.
/// </summary>
static class Testy
{
	/// <summary>
	/// stubs and o resolve against the current working directory. o holds the built client.exe, the
	/// certificate and key files, the logs and the per-test folders.
	/// </summary>
	static string stubs = Path.GetFullPath("stubs"), o = Path.GetFullPath("stubs/out");
	/// <summary>
	/// bin sits next to the running test assembly, not under the working directory. The tests build
	/// or wipe it before starting the launcher.
	/// </summary>
	static string bin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");
	/// <summary>
	/// Every process started by Serwer is added here, so Main's finally can kill it after each
	/// test.
	/// </summary>
	static List<Process> serwery = new List<Process>();

	static int Main()
	{
		int ok = 0, zle = 0;
		// GetMethods makes no ordering promise, so each test sets up its own bin folder and
		// servers instead of relying on an earlier test.
		foreach (MethodInfo m in typeof(Testy).GetMethods(BindingFlags.Static | BindingFlags.NonPublic))
		{
			if (!m.Name.StartsWith("Test")) continue;
			// Invoke wraps a test's exception in TargetInvocationException, so only that type
			// counts as a failure. Any other exception type would escape Main.
			try { m.Invoke(null, null); ok++; Console.WriteLine("PASS " + m.Name); }
			catch (TargetInvocationException e) { zle++; Console.WriteLine("FAIL " + m.Name + ": " + e.InnerException); }
			finally
			{
				// The list is copied because closing a form removes it from OpenForms. Each close
				// runs on the form's own thread, and a form that is already gone only throws into
				// the empty catch.
				foreach (Form f in new List<Form>(Application.OpenForms.Cast<Form>())) try { f.Invoke((Action)f.Close); } catch {}
				// Server processes are killed and awaited so their ports are free before the next
				// test starts.
				foreach (Process p in serwery) try { p.Kill(); p.WaitForExit(); } catch {}
				serwery.Clear();
			}
		}
		Console.WriteLine(ok + " passed, " + zle + " failed");
		return zle > 0 ? 1 : 0;
	}

	static void Serwer(params string[] a)
	{
		// The arguments are joined with spaces and not quoted, so a path containing a space would
		// reach the script as two arguments.
		ProcessStartInfo psi = new ProcessStartInfo("python3", Path.Combine(stubs, "serwery.py") + " " + String.Join(" ", a));
		psi.UseShellExecute = false;
		psi.RedirectStandardOutput = true;
		Process p = Process.Start(psi);
		serwery.Add(p);
		// Blocks until the script prints its first line, so the launcher cannot start before the
		// server answers.
		p.StandardOutput.ReadLine();   // "gotowy"
	}

	/// <summary>
	/// Rebuilds the update source from scratch: pliki/client.exe, pliki/minimap/mapa.bin, wersja
	/// set to "7", and wiadomosci.txt only when the argument is not null. It also deletes t-www,
	/// which the server is given as its output folder.
	/// </summary>
	static string Zrodlo(string wiadomosci)
	{
		string z = Path.Combine(o, "t-zrodlo"), www = Path.Combine(o, "t-www");
		foreach (string d in new[] { z, www }) if (Directory.Exists(d)) Directory.Delete(d, true);
		Directory.CreateDirectory(Path.Combine(z, "pliki/minimap"));
		File.Copy(Path.Combine(o, "client.exe"), Path.Combine(z, "pliki/client.exe"));
		File.WriteAllText(Path.Combine(z, "pliki/minimap/mapa.bin"), "mapa z serwera");
		File.WriteAllText(Path.Combine(z, "wersja"), "7");
		if (wiadomosci != null) File.WriteAllText(Path.Combine(z, "wiadomosci.txt"), wiadomosci);
		return z;
	}

	// Program.Main on its own thread, as the launcher starts; returns the window once shown
	static Form Uruchom(out Thread t)
	{
		// Program.Main is non-public, so it is reached by reflection. It runs on its own thread so
		// that the test thread stays free to poll.
		t = new Thread(delegate() { typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null); });
		// WinForms needs an STA thread for its message loop.
		t.SetApartmentState(ApartmentState.STA);
		t.Start();
		Czekaj(delegate { return Application.OpenForms.Count > 0; });
		// Index 0 is this launcher's window, because Main's finally closes all forms after every
		// test.
		return Application.OpenForms[0];
	}

	static Control Pole(Form f, string nazwa)
	{
		// Reads a private LauncherForm field by its name. A wrong name makes GetField return null,
		// and the call then throws.
		return (Control)typeof(LauncherForm).GetField(nazwa, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
	}

	static string Tekst(Form f, string nazwa)
	{
		// The Text is read through Invoke so that it is read on the window's own thread.
		return (string)f.Invoke((Func<string>)delegate { return Pole(f, nazwa).Text; });
	}

	static void Czekaj(Func<bool> warunek)
	{
		// Polls up to 300 times at 100 ms, about 30 s in all, then checks once more before
		// failing.
		for (int i = 0; i < 300 && !warunek(); i++) Thread.Sleep(100);
		if (!warunek()) throw new Exception("nie doczekano się");
	}

	static void Rowne(string oczekiwane, string jest)
	{
		if (oczekiwane != jest) throw new Exception("oczekiwano \"" + oczekiwane + "\", jest \"" + jest + "\"");
	}

	static string Po(Form f, string pole, string poczatkowy)
	{
		Czekaj(delegate { return Tekst(f, pole) != poczatkowy; });
		return Tekst(f, pole);
	}

	static void Doczekaj(Form f, string pole, string poczatek)
	{
		// The timeout is thrown again with the label's current text, so a failure shows what was
		// actually there.
		try { Czekaj(delegate { return Tekst(f, pole).StartsWith(poczatek); }); }
		catch { throw new Exception("oczekiwano \"" + poczatek + "\", jest \"" + Tekst(f, pole) + "\""); }
	}

	static void Zamknij(Form f, Thread t)
	{
		f.Invoke((Action)f.Close);
		// Waits for Main to return once its window has closed.
		t.Join();
	}

	static void TestStatusSerwera()
	{
		// Only the "strona" server runs here, and no game server, so the status is expected to
		// read offline.
		Serwer("strona", o + "/strona.crt", o + "/strona.key", o + "/t-bledy.log");
		Thread t; Form f = Uruchom(out t);
		Rowne("◆ Serwer offline", Po(f, "statusLabel", "Sprawdzam serwer..."));
		Zamknij(f, t);
		Serwer("gra");
		// This connection stays open so the game server counts one player.
		TcpClient gracz = new TcpClient("localhost", 7171);
		f = Uruchom(out t);
		Rowne("◆ Serwer online   ◆ Graczy online: 1", Po(f, "statusLabel", "Sprawdzam serwer..."));
		Zamknij(f, t);
		// serwery[0] is the "strona" server started first. With it gone, the game server still
		// answers, but the expected status no longer shows a player count.
		serwery[0].Kill(); serwery[0].WaitForExit();
		f = Uruchom(out t);
		Rowne("◆ Serwer online", Po(f, "statusLabel", "Sprawdzam serwer..."));
		Zamknij(f, t);
		gracz.Close();
	}

	static void TestWiadomosci()
	{
		Thread t; Form f = Uruchom(out t);
		// No servers are running at this point, because the previous test's servers were killed in
		// Main.
		Rowne("Brak wiadomości (strona serwera nie odpowiada).", Po(f, "news", "Wczytuję wiadomości..."));
		Zamknij(f, t);
		// The news file holds only a space and a newline, and it is expected to show as "Brak
		// wiadomości.".
		Serwer("aktualizacje", Zrodlo(" \n"), o + "/t-www");
		f = Uruchom(out t);
		Rowne("Brak wiadomości.", Po(f, "news", "Wczytuję wiadomości..."));
		Zamknij(f, t);
	}

	static void Klik(Form f, string nazwa)
	{
		Zdarzenie(f, Pole(f, nazwa), "OnClick", EventArgs.Empty);
	}

	static void Zdarzenie(Form f, Control c, string metoda, EventArgs e)
	{
		// Calls the protected On* method by reflection on the UI thread, which raises the
		// control's event as a real click or press would.
		f.Invoke((Action)delegate { typeof(Control).GetMethod(metoda, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e }); });
	}

	static void TestAktualizacjaGraDiscordAwaria()
	{
		// The bin folder starts with a user's own minimap and an old index that lists stary.txt.
		// After the update, the minimap must be unchanged, stary.txt removed and client.exe
		// present.
		if (Directory.Exists(bin)) Directory.Delete(bin, true);
		Directory.CreateDirectory(Path.Combine(bin, "minimap"));
		File.WriteAllText(Path.Combine(bin, "minimap/mapa.bin"), "moja mapa");
		File.WriteAllText(Path.Combine(bin, "stary.txt"), "usunięty z listy");
		File.WriteAllText(Path.Combine(bin, "launcher-pliki.txt"), "1|1|x|stary.txt\n");
		foreach (string log in new[] { "t-bledy.log", "t-discord.log" }) File.Delete(Path.Combine(o, log));
		Serwer("aktualizacje", Zrodlo("Witaj\n"), o + "/t-www");
		Serwer("strona", o + "/strona.crt", o + "/strona.key", o + "/t-bledy.log");
		Serwer("discord", o + "/t-discord.log");
		Thread t; Form f = Uruchom(out t);
		Doczekaj(f, "progressLabel", "Gra zaktualizowana (wersja 7). Kliknij GRAJ.");
		Rowne("Witaj", Tekst(f, "news"));
		Rowne("moja mapa", File.ReadAllText(Path.Combine(bin, "minimap/mapa.bin")));
		if (File.Exists(Path.Combine(bin, "stary.txt")) || !File.Exists(Path.Combine(bin, "client.exe"))) throw new Exception("pliki bin/ nie zgadzają się z listą");
		Klik(f, "check");
		Doczekaj(f, "progressLabel", "Masz najnowszą wersję (wersja 7). Kliknij GRAJ.");
		// The launcher and the client it starts inherit this variable, so the client appends
		// "awaria testowa" to crashreport.log when it exits.
		Environment.SetEnvironmentVariable("KLIENT_AWARIA", "awaria testowa");
		Klik(f, "play");
		Czekaj(delegate { return File.Exists(Path.Combine(o, "t-discord.log")) && File.ReadAllText(Path.Combine(o, "t-discord.log")).Contains("SET_ACTIVITY"); });
		if (File.Exists(Path.Combine(o, "t-bledy.log"))) throw new Exception("raport przed wyjściem z gry");
		File.WriteAllText(Path.Combine(bin, "zamknij"), "");
		// The window is not closed here: the launcher thread is expected to end by itself after
		// the client exits.
		t.Join();
		Environment.SetEnvironmentVariable("KLIENT_AWARIA", null);
		// The crash text must reach the "strona" log inside a "tresc" field.
		if (!File.ReadAllText(Path.Combine(o, "t-bledy.log")).Contains("\"tresc\":\"awaria testowa\"")) throw new Exception("brak raportu awarii");
	}

	static void TestZlyPlikNaSerwerze()
	{
		if (Directory.Exists(bin)) Directory.Delete(bin, true);
		Serwer("aktualizacje", Zrodlo("Witaj"), o + "/t-www");
		// Bytes are appended to every file the server hosts under this path after it starts, so
		// each download no longer matches and the update must fail.
		foreach (string p in Directory.GetFiles(o + "/t-www/templates/otsdark/aktualizacje-1525/pliki")) File.AppendAllText(p, "zepsuty");
		Thread t; Form f = Uruchom(out t);
		Doczekaj(f, "progressLabel", "Nie udało się pobrać pliku");
		Zamknij(f, t);
	}

	// Mono 6.8 nie uruchamia przeglądarki dla Process.Start(url) (zawsze "Cannot find the specified file"): okno ma zostać
	static void TestPrzeciaganieOknaIStronaWww()
	{
		Thread t; Form f = Uruchom(out t);
		// A left-button press at (300, 150) on the form itself begins a window drag.
		Zdarzenie(f, f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 300, 150, 0));
		// The button is found by its visible text, because it is not reached through a named
		// field.
		Zdarzenie(f, f.Controls.Cast<Control>().First(c => c.Text == "Strona WWW"), "OnClick", EventArgs.Empty);
		if (!f.Visible) throw new Exception("okno zamknięte");
		Zamknij(f, t);
	}

	static void Klient()
	{
		if (Directory.Exists(bin)) Directory.Delete(bin, true);
		Directory.CreateDirectory(bin);
		File.Copy(Path.Combine(o, "client.exe"), Path.Combine(bin, "client.exe"));
	}

	static void TestIndeksPlikow()
	{
		Klient();
		Directory.CreateDirectory(Path.Combine(bin, "minimap"));
		File.WriteAllText(Path.Combine(bin, "minimap/mapa.bin"), "moja mapa");
		FileInfo fi = new FileInfo(Path.Combine(bin, "client.exe"));
		// The size and write-time columns are taken from the real client.exe, so those two match
		// the file on disk.
		File.WriteAllText(Path.Combine(bin, "launcher-pliki.txt"), fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + new string('0', 32) + "|client.exe\n");
		Serwer("aktualizacje", Zrodlo(null), o + "/t-www");
		Thread t; Form f = Uruchom(out t);
		Doczekaj(f, "progressLabel", "Gra zaktualizowana");   // md5 wzięte z listy, nie liczone: plik pobrany jeszcze raz
		Zamknij(f, t);
	}

	static void TestAktualizacjaPrzyWlaczonejGrze()
	{
		if (Directory.Exists(bin)) Directory.Delete(bin, true);
		Directory.CreateDirectory(bin);
		File.Copy("/bin/sleep", Path.Combine(bin, "client.exe"));   // natywny: Mono widzi go pod nazwą client
		Process.Start("chmod", "+x " + Path.Combine(bin, "client.exe")).WaitForExit();
		// The copied sleep runs for 60 s as a client process the launcher can see.
		Process gra = Process.Start(Path.Combine(bin, "client.exe"), "60");
		Serwer("aktualizacje", Zrodlo(null), o + "/t-www");
		Thread t; Form f = Uruchom(out t);
		Doczekaj(f, "progressLabel", "Jest aktualizacja, ale gra jest włączona.");
		Zamknij(f, t);
		gra.Kill(); gra.WaitForExit();
	}

	static void TestGraBezKlientaIBezAwarii()
	{
		Klient();
		// An old crashreport.log is present before the game starts, and the test expects it to
		// produce no report.
		File.WriteAllText(Path.Combine(bin, "crashreport.log"), "stara awaria\n");
		File.Delete(Path.Combine(o, "t-bledy.log"));
		Serwer("strona", o + "/strona.crt", o + "/strona.key", o + "/t-bledy.log");
		Thread t; Form f = Uruchom(out t);
		// No update server is running, so the update check fails before the launcher is played.
		Doczekaj(f, "progressLabel", "Nie udało się sprawdzić aktualizacji");
		File.Move(Path.Combine(bin, "client.exe"), Path.Combine(bin, "client.bak"));
		// BeginInvoke is used because the message box blocks the UI thread. Klik called on that
		// thread runs its Invoke directly, while the test thread goes on to wait.
		f.BeginInvoke((Action)delegate { Klik(f, "play"); });
		Czekaj(delegate { return Application.OpenForms.Count > 1 && Application.OpenForms[1].Visible; });
		Form m = Application.OpenForms[1];
		// Reads the private msgbox_text field of whatever form type holds the message box.
		Rowne("Brakuje pliku bin\\client.exe. Kliknij \"Sprawdź pliki\".", (string)m.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m));
		m.Invoke((Action)m.Close);
		Thread.Sleep(1000);   // jak użytkownik: Mono gubi wyjście z Application.Run, gdy okno zamknąć tuż po komunikacie
		File.Move(Path.Combine(bin, "client.bak"), Path.Combine(bin, "client.exe"));
		Klik(f, "play");
		File.WriteAllText(Path.Combine(bin, "zamknij"), "");
		t.Join();
		if (File.Exists(Path.Combine(o, "t-bledy.log"))) throw new Exception("raport bez nowej awarii");
	}

	static void TestNowyLauncher()
	{
		string inst = Path.Combine(o, "t-inst"), z = Zrodlo(null);
		if (Directory.Exists(inst)) Directory.Delete(inst, true);
		Directory.CreateDirectory(inst);
		File.Copy(Path.GetFullPath("out/Launcher.exe"), Path.Combine(inst, "Launcher.exe"));
		// The server's launcher.exe differs from the installed copy only by the trailing "nowy".
		File.Copy(Path.GetFullPath("out/Launcher.exe"), Path.Combine(z, "launcher.exe"));
		File.AppendAllText(Path.Combine(z, "launcher.exe"), "nowy");
		Serwer("aktualizacje", z, o + "/t-www");
		Process.Start("mono", Path.Combine(inst, "Launcher.exe"));
		// Waits for the installed copy to be kept as Launcher.exe.old and for the new contents to
		// be in its place.
		Czekaj(delegate { return File.Exists(Path.Combine(inst, "Launcher.exe.old")) && File.ReadAllText(Path.Combine(inst, "Launcher.exe")).EndsWith("nowy"); });
		Czekaj(delegate { return File.Exists(Path.Combine(inst, "bin/client.exe")); });   // nowy launcher wstal i aktualizuje
		// This launcher runs as a separate mono process that is not in serwery, so pkill matches
		// it by its command line.
		Process.Start("pkill", "-f t-inst/Launcher.exe").WaitForExit();
	}
}
