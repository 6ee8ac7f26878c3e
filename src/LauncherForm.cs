/*
 * A borderless WinForms launcher window that loads optional artwork from the bin folder, paints
 * its own decorated background, and on first show starts background threads for server status,
 * news and a launcher self-update check. If no self-update takes place, a client update follows:
 * it downloads a manifest, compares each listed file with the local copy using a cached index of
 * size, write time and MD5, downloads mismatched files with verification and retries, deletes
 * files dropped from the manifest, then rewrites the index. Worker threads never touch controls
 * directly; they post back through Ui. The shared busy flag and the disabled buttons keep a second
 * update from starting while one runs. Finish re-enables the buttons and decides whether Play is
 * allowed, and StartGame launches the client and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// Launcher Avalon 15.25: art deco w fiolecie.
internal class LauncherForm : Form
{
	private const string UpdateBase = "http://game.launcher-host.example:8080/templates/otsdark/aktualizacje-1525/";
	private const string ClientExe = "bin\\client.exe";
	private const string Title = "Avalon 15.25";

	/// <summary>
	/// root is the application base directory; bin, the index file and the client path are all
	/// derived from it in the constructor.
	/// </summary>
	private readonly string root, bin, indexFile, clientExe;
	private Label statusLabel;
	private Label progressLabel;
	private RpgProgress progress;
	private NewsView news;
	private RpgButton play, check;
	private Image logo;
	private Image titleLogo;
	private Image backdrop;
	/// <summary>
	/// Set before an update or the self-update check starts and cleared only inside Finish's
	/// UI-thread delegate; the Check files button returns early while it is set.
	/// </summary>
	private volatile bool busy;

	[DllImport("user32.dll")] private static extern bool ReleaseCapture();
	[DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

	public LauncherForm()
	{
		root = AppDomain.CurrentDomain.BaseDirectory;
		bin = Path.Combine(root, "bin");
		indexFile = Path.Combine(bin, "launcher-pliki.txt");
		// The configured client path uses backslashes, which are converted to the platform
		// separator before combining.
		clientExe = Path.Combine(root, Config.ClientExe.Replace('\\', Path.DirectorySeparatorChar));
		Text = Config.Name;
		ClientSize = new Size(900, 580);
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.CenterScreen;
		BackColor = Rpg.Bg;
		ForeColor = Rpg.Text1;
		Font = new Font("Segoe UI", 10F);
		DoubleBuffered = true;
		// Any failure here leaves the default form icon.
		try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
		// grafiki z katalogu bin; brak grafiki = interfejs rysuje sie sam
		try
		{
			// One try covers all three loads, so a failure on the logo also skips the backdrop and
			// title; each image left null makes OnPaint draw its fallback instead.
			string p = Path.Combine(bin, "launcher-logo.png");
			// Image.FromStream needs its stream for the image's lifetime; copying into a new
			// Bitmap lets the stream and file be closed at once.
			if (File.Exists(p)) using (FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read)) using (Image src = Image.FromStream(fs)) logo = new Bitmap(src);
			p = Path.Combine(bin, "launcher-tlo.jpg");
			if (File.Exists(p)) using (FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read)) using (Image src = Image.FromStream(fs)) backdrop = new Bitmap(src);
			p = Path.Combine(bin, "launcher-title.png");
			if (File.Exists(p)) using (FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read)) using (Image src = Image.FromStream(fs)) titleLogo = new Bitmap(src);
		}
		catch {}

		// przeciaganie okna za pusty obszar
		MouseDown += delegate(object s, MouseEventArgs e)
		{
			// Only a left press starts the drag; capture is released first so the message sent to
			// the form's own handle can take over the mouse.
			if (e.Button != MouseButtons.Left) return;
			ReleaseCapture();
			SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
		};

		// krzyzyk i minimalizacja w klejnotach
		GemButton min = new GemButton(); min.GemColor = Color.FromArgb(120, 70, 200); min.Symbol = "-";
		// Positions depend on ClientSize.Width, so ClientSize must already be set when these
		// buttons are placed.
		min.Location = new Point(ClientSize.Width - 80, 10); min.Click += delegate { WindowState = FormWindowState.Minimized; }; Controls.Add(min);
		GemButton close = new GemButton(); close.GemColor = Color.FromArgb(200, 40, 50); close.Symbol = "x";
		close.Location = new Point(ClientSize.Width - 46, 10); close.Click += delegate { Close(); }; Controls.Add(close);

		statusLabel = new Label();
		statusLabel.Text = "Sprawdzam serwer...";
		statusLabel.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
		statusLabel.ForeColor = Rpg.Muted;
		statusLabel.BackColor = Color.Transparent;
		statusLabel.AutoSize = true;
		statusLabel.Location = new Point(52, 128);
		statusLabel.SizeChanged += delegate { Invalidate(); };          // rozmiar znamy dopiero po tekscie
		Controls.Add(statusLabel);

		news = new NewsView();
		news.BackColor = Rpg.Panel;
		news.ForeColor = Rpg.Text1;
		news.Font = new Font("Segoe UI", 10.5F);
		// NewsBox is static, so it is ready here; the inset leaves room for the header tab and
		// frame drawn by OnPaint.
		news.Location = new Point(NewsBox.X + 22, NewsBox.Y + 38);
		news.Size = new Size(NewsBox.Width - 40, NewsBox.Height - 52);
		news.Text = "Wczytuję wiadomości...";
		Controls.Add(news);

		progressLabel = new Label();
		progressLabel.Text = "Sprawdzam aktualizacje...";
		progressLabel.ForeColor = Rpg.Muted;
		progressLabel.BackColor = Color.Transparent;
		progressLabel.AutoSize = false;
		progressLabel.Size = new Size(560, 22);
		progressLabel.Location = new Point(42, 414);
		Controls.Add(progressLabel);

		progress = new RpgProgress();
		progress.Location = new Point(40, 440);
		progress.Size = new Size(560, 28);
		// Marquee stays on until UpdateWorker knows the byte total of the files to fetch.
		progress.Marquee = true;
		Controls.Add(progress);

		play = new RpgButton(); play.Primary = true; play.Text = "GRAJ";
		play.GemColor = Color.FromArgb(200, 30, 50);
		play.Font = new Font("Georgia", 22F, FontStyle.Bold);
		play.Location = new Point(624, 404); play.Size = new Size(240, 76);
		// Play stays disabled until Finish reports a usable client.
		play.Enabled = false;
		play.Click += delegate { StartGame(); };
		Controls.Add(play);

		RpgButton web = new RpgButton(); web.Text = "Strona WWW";
		web.Location = new Point(36, 504); web.Size = new Size(176, 46);
		web.Click += delegate
		{
			try { Process.Start(Config.Website); } catch {}
		};
		Controls.Add(web);

		check = new RpgButton(); check.Text = "Sprawdź pliki";
		check.GemColor = Color.FromArgb(40, 170, 90);
		check.Location = new Point(224, 504); check.Size = new Size(176, 46);
		check.Click += delegate
		{
			if (busy) return;
			// zapomnij poprzednie pliki, sprawdz wszystko od nowa
			try { File.Delete(indexFile); } catch {}
			StartUpdate();
		};
		Controls.Add(check);
		RpgButton exit = new RpgButton(); exit.Text = "Wyjdź";
		exit.GemColor = Color.FromArgb(60, 120, 220);
		exit.Location = new Point(688, 504); exit.Size = new Size(176, 46);
		exit.Click += delegate { Close(); }; Controls.Add(exit);

		Shown += delegate
		{
			HideBin();
			// Status and news threads run independently of the update and each posts its result
			// once through Ui.
			new Thread(CheckServer) { IsBackground = true }.Start();
			new Thread(LoadNews) { IsBackground = true }.Start();
			progressLabel.Text = "Sprawdzam launcher...";
			busy = true; check.Enabled = false;                               // bez drugiej aktualizacji w tym czasie
			// When SelfUpdate returns true the form is already closing, so no client update
			// starts; otherwise StartUpdate is posted to the UI thread because it touches
			// controls.
			new Thread(delegate()
			{
				// nowy launcher wchodzi sam, bez pytania
				if (!SelfUpdate()) Ui(delegate { StartUpdate(); });
			}) { IsBackground = true }.Start();
		};
	}

	/// <summary>
	/// Layers are drawn in order (gradient, backdrop or faded logo, window frame, title, bottom
	/// plaque, status tablet, news box), so later ones cover earlier ones.
	/// </summary>
	protected override void OnPaint(PaintEventArgs e)
	{
		Graphics g = e.Graphics;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.InterpolationMode = InterpolationMode.HighQualityBicubic;
		g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
		int w = ClientSize.Width, h = ClientSize.Height;

		// tlo: ciemny fiolet
		using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.FromArgb(44, 24, 64), Rpg.Bg, LinearGradientMode.Vertical)) g.FillRectangle(bg, 0, 0, w, h);
		// tlo z obrazka, przygaszone ku dolowi — ramki i plakietki zostaja nad wszystkim
		if (backdrop != null)
		{
			// Cover scaling: e.g. a 1800x900 backdrop in 900x580 gives k = max(0.5, 0.644) =
			// 0.644, size 1160x580, x offset -130, so it is centred and cropped at the sides.
			float k = Math.Max(w / (float)backdrop.Width, h / (float)backdrop.Height);
			float bw = backdrop.Width * k, bh = backdrop.Height * k;
			g.DrawImage(backdrop, new RectangleF((w - bw) / 2, (h - bh) / 2, bw, bh));
			ColorBlend cb = new ColorBlend(4);
			// Shade alpha rises from 70 at the top to 225 at the bottom, darkening the area behind
			// the panels.
			cb.Colors = new Color[] { Color.FromArgb( 70, 14, 8, 22), Color.FromArgb( 90, 14, 8, 22), Color.FromArgb(170, 14, 8, 22), Color.FromArgb(225, 14, 8, 22) };
			cb.Positions = new float[] { 0.0F, 0.35F, 0.7F, 1.0F };
			using (LinearGradientBrush shade = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.Black, Color.Black, LinearGradientMode.Vertical))
			{
				shade.InterpolationColors = cb;                          // przezroczysta u gory, ciemna w panelach pod spodem
				g.FillRectangle(shade, 0, 0, w, h);
			}
		}
		else if (logo != null)
		{
			// art deco: wielka blada glowka po prawej stronie (gdy grafiki nie ma)
			ColorMatrix lm = new ColorMatrix(); lm.Matrix33 = 0.16F;
			using (ImageAttributes attr = new ImageAttributes())
			{
				attr.SetColorMatrix(lm);
				g.DrawImage(logo, new Rectangle(w - 470, -40, 520, 520), 0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, attr);
			}
			// Horizontal gradient from opaque background to transparent fades the logo's left edge
			// into the background.
			using (LinearGradientBrush fade = new LinearGradientBrush(new Rectangle(w - 480, 0, 480, h), Rpg.Bg, Color.FromArgb(0, Rpg.Bg), LinearGradientMode.Horizontal))
				g.FillRectangle(fade, w - 480, 0, 480, h);
		}

		// rameczka calego okna, klejnoty na srodkach bokow
		Rpg.Frame(g, new RectangleF(2, 2, w - 5, h - 5), 18F, 5F);
		Rpg.Gem(g, new PointF(w / 2F, 4), 9F, Color.FromArgb(150, 70, 230));
		Rpg.Gem(g, new PointF(w / 2F, h - 5), 9F, Color.FromArgb(150, 70, 230));
		Rpg.Gem(g, new PointF(4, h / 2F), 8F, Color.FromArgb(200, 30, 50));
		Rpg.Gem(g, new PointF(w - 5, h / 2F), 8F, Color.FromArgb(40, 170, 90));

		// tytul w grafice albo kolorowa czcionka, gdy obrazka nie ma
		if (titleLogo != null)
		{
			// Title height starts at 108 and width follows the aspect ratio; e.g. a 2000x200 image
			// gives tw = 1080, which exceeds max 600, so tw becomes 600 and th 60.
			float th = 108F, tw = th * titleLogo.Width / titleLogo.Height;
			float max = w - 300;
			if (tw > max) { tw = max; th = tw * titleLogo.Height / titleLogo.Width; }   // nie wchodz na glowke logo
			g.InterpolationMode = InterpolationMode.HighQualityBicubic;
			g.DrawImage(titleLogo, new RectangleF(34, 10, tw, th));
		}
		else
		{
			using (Font tf = new Font("Georgia", 34F, FontStyle.Bold))
			using (StringFormat ts = new StringFormat()) { ts.FormatFlags = StringFormatFlags.NoWrap; ts.Trimming = StringTrimming.EllipsisCharacter;
			RectangleF title = new RectangleF(40, 48, w - 300, 64);                      // nie wchodz na glowke logo
			using (SolidBrush dark = new SolidBrush(Color.FromArgb(200, 20, 8, 2)))
				for (int dx = -2; dx <= 2; dx += 2) for (int dy = -2; dy <= 3; dy += 2)
					g.DrawString(Config.Name, tf, dark, new RectangleF(title.X + dx, title.Y + dy, title.Width, title.Height), ts);
			using (LinearGradientBrush lg = new LinearGradientBrush(new RectangleF(title.X, title.Y + 6, title.Width, 48), Rpg.GoldLight, Color.FromArgb(214, 140, 40), LinearGradientMode.Vertical))
				g.DrawString(Config.Name, tf, lg, title, ts);
		}}

		// plakietka dolna na postep aktualizacji i przyciski
		RectangleF plaque = new RectangleF(22, 398, w - 44, 166);
		using (GraphicsPath gp = Rpg.Plaque(plaque, 16F))
		using (LinearGradientBrush b = new LinearGradientBrush(plaque, Color.FromArgb(235, 34, 22, 48), Color.FromArgb(245, 16, 10, 24), LinearGradientMode.Vertical))
			g.FillPath(b, gp);
		Rpg.Frame(g, plaque, 16F, 3F);
		using (Pen div = new Pen(Color.FromArgb(150, Rpg.GoldDark)))
			g.DrawLine(div, plaque.Left + 24, 490, plaque.Right - 24, 490);
		Rpg.Gem(g, new PointF(w / 2F, 490), 6F, Color.FromArgb(150, 70, 230));
		foreach (PointF c in new[] { new PointF(plaque.Left, plaque.Top), new PointF(plaque.Right, plaque.Top), new PointF(plaque.Left, plaque.Bottom), new PointF(plaque.Right, plaque.Bottom) })
			Rpg.Gem(g, c, 6F, Rpg.Gold);

		// tabliczka pod statusem
		if (statusLabel != null)
		{
			// Tablet padding is 14 horizontally and 7 vertically; e.g. a 200x20 label at (52,128)
			// gives a box at (38,121) sized 228x34. The label's SizeChanged handler repaints it
			// when the text changes width.
			RectangleF box = new RectangleF(statusLabel.Left - 14, statusLabel.Top - 7, statusLabel.Width + 28, statusLabel.Height + 14);
			using (GraphicsPath gp = Rpg.Plaque(box, 10F))
			using (SolidBrush b = new SolidBrush(Color.FromArgb(225, 20, 12, 30)))
				g.FillPath(b, gp);
			Rpg.Frame(g, box, 10F, 2F);
		}

		// ramka i naglowek nad panelem news, klejnoty w rogach ramki
		using (GraphicsPath gp = Rpg.Plaque(NewsBox, 16F))
		using (SolidBrush b = new SolidBrush(Rpg.Panel))
			g.FillPath(b, gp);
		Rpg.Frame(g, NewsBox, 16F, 4F);
		// The 220-wide tab is centred on NewsBox and straddles its top edge: x 340 to 560, y 182
		// to 216.
		RectangleF tab = new RectangleF(NewsBox.Left + NewsBox.Width / 2F - 110, NewsBox.Y - 14, 220, 34);
		using (GraphicsPath gp = Rpg.Plaque(tab, 10F))
		using (LinearGradientBrush b = new LinearGradientBrush(tab, Color.FromArgb(84, 48, 116), Color.FromArgb(38, 22, 54), LinearGradientMode.Vertical))
			g.FillPath(b, gp);
		Rpg.Frame(g, tab, 10F, 3F);
		Rpg.Gem(g, new PointF(tab.Left, tab.Top + tab.Height / 2F), 7F, Color.FromArgb(150, 70, 230));
		Rpg.Gem(g, new PointF(tab.Right, tab.Top + tab.Height / 2F), 7F, Color.FromArgb(150, 70, 230));
		using (Font tf = new Font("Georgia", 12F, FontStyle.Bold))
		using (StringFormat sf = new StringFormat()) { sf.Alignment = StringAlignment.Center; sf.LineAlignment = StringAlignment.Center;
			Rpg.ShadowText(g, "Wiadomości", tf, Rpg.GoldLight, tab, sf); }
		foreach (PointF c in new[] { new PointF(NewsBox.Left, NewsBox.Top), new PointF(NewsBox.Right, NewsBox.Top), new PointF(NewsBox.Left, NewsBox.Bottom), new PointF(NewsBox.Right, NewsBox.Bottom) })
			Rpg.Gem(g, c, 7F, Rpg.Gold);
	}

	/// <summary>
	/// BeginInvoke posts without waiting, so workers never block on the UI; the IsDisposed check
	/// and the empty catch drop updates once the form is closing or gone.
	/// </summary>
	private void Ui(Action a)
	{
		if (!IsDisposed) { try { BeginInvoke(a); } catch {} }
	}

	// --- stan serwera i wiadomosci ---

	private readonly static Rectangle NewsBox = new Rectangle(40, 196, 820, 196);

	private void CheckServer()
	{
		string result = null;
		Color col = Color.FromArgb(95, 211, 138);
		try
		{
			// najpierw plik statusu na stronie — dziala nawet gdy port gry nie jest otwarty dla calego swiata
			using (WebClient wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;
				// The ticks query string makes each request URL unique, so no cached copy is
				// returned.
				string s = wc.DownloadString(Config.Website + "launcher-status?t=" + DateTime.Now.Ticks);
				// Only online=1 counts as online, and a missing players value shows "?"; e.g.
				// "online=1 players=12" gives the online text with 12, while online=0 gives
				// offline in red.
				Match mo = Regex.Match(s, @"online=(\d)"), mp = Regex.Match(s, @"players=(\d+)");
				if (mo.Success)
				{
					result = mo.Groups[1].Value == "1" ? "◆ Serwer online" + "   ◆ Graczy online: " + (mp.Success ? mp.Groups[1].Value : "?")
						: "◆ Serwer offline";
					if (mo.Groups[1].Value != "1") col = Color.FromArgb(240, 122, 122);
				}
			}
		}
		catch {}
		// The direct connection runs only when the status file could not be read or had no online=
		// value.
		if (result == null)
		try
		{
			// awaryjnie sam serwer (jesli port 7171 jest dostepny)
			using (TcpClient tc = new TcpClient())
			{
				IAsyncResult ar = tc.BeginConnect(Config.Host, Config.StatusPort, null, null);
				// After 3 seconds the throw sends control to the offline branch, and disposing the
				// client abandons the pending connect.
				if (!ar.AsyncWaitHandle.WaitOne(3000)) throw new Exception("timeout");
				tc.EndConnect(ar);
				result = "◆ Serwer online";
			}
		}
		catch
		{
			result = "◆ Serwer offline (albo nie da się z nim połączyć)";
			col = Color.FromArgb(240, 122, 122);
		}
		// result and col are final here; the delegate applies both on the UI thread.
		Ui(delegate { statusLabel.Text = result; statusLabel.ForeColor = col; });
	}

	private void LoadNews()
	{
		string text;
		try
		{
			using (WebClient wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;
				text = wc.DownloadString(Config.UpdateUrl + "wiadomosci.txt?t=" + DateTime.Now.Ticks);
			}
			// CRLF is turned into LF first so the second replace does not produce CR CR LF.
			text = text.Replace("\r\n", "\n").Replace("\n", "\r\n").Trim();   // jednolite CRLF
			// Checked after Trim, so whitespace-only news also counts as empty.
			if (text.Length == 0) text = "Brak wiadomości.";
		}
		catch { text = "Brak wiadomości (strona serwera nie odpowiada)."; }
		Ui(delegate { news.Text = text; });
	}

	// nowa wersja samego launchera: pobiera obok, podmienia i uruchamia ponownie
	private bool SelfUpdate()
	{
		// The new and old copies sit beside the running executable, which is renamed rather than
		// overwritten.
		string exe = Application.ExecutablePath, fresh = exe + ".new", old = exe + ".old";
		// Removes the .old copy left by a previous swap; errors are ignored.
		try { if (File.Exists(old)) File.Delete(old); } catch {}
		try
		{
			string md5;
			using (WebClient wc = new WebClient()) md5 = wc.DownloadString(Config.UpdateUrl + "launcher.txt?t=" + DateTime.Now.Ticks).Trim().ToLowerInvariant();
			// A valid hex MD5 has 32 characters; a malformed reply or a hash equal to the current
			// executable means no update.
			if (md5.Length != 32 || md5 == Md5Of(exe)) return false;
			Ui(delegate { progressLabel.Text = "Pobieram nowy launcher..."; });
			using (WebClient wc = new WebClient()) wc.DownloadFile(Config.UpdateUrl + "launcher.bin?t=" + DateTime.Now.Ticks, fresh);
			// A download that fails its hash is deleted and the current launcher keeps running.
			if (Md5Of(fresh) != md5) { File.Delete(fresh); return false; }
			File.Move(exe, old);
			// If the new file cannot take the executable's name, the old file is moved back so the
			// path still holds a program.
			try { File.Move(fresh, exe); }
			catch { File.Move(old, exe); return false; }                    // nie dalo sie — zostaje stary
			// The new launcher is started before this form closes; returning true stops the client
			// update from starting.
			Process.Start(exe);
			Ui(delegate { Close(); });
			return true;
		}
		catch { try { if (File.Exists(fresh)) File.Delete(fresh); } catch {} return false; }
	}

	// --- aktualizacja klienta ---

	private void StartUpdate()
	{
		// Must run on the UI thread; busy and both buttons are set before the worker starts so the
		// Check files button cannot queue a second worker.
		busy = true;
		play.Enabled = false;
		check.Enabled = false;
		progress.Marquee = true;
		progressLabel.Text = "Sprawdzam aktualizacje...";
		new Thread(UpdateWorker) { IsBackground = true }.Start();
	}

	/// <summary>
	/// Called on show and again from Finish, so a bin folder created during an update is hidden
	/// too; errors are ignored.
	/// </summary>
	private void HideBin()
	{
		try
		{
			DirectoryInfo di = new DirectoryInfo(bin);
			if (di.Exists && (di.Attributes & FileAttributes.Hidden) == 0) di.Attributes |= FileAttributes.Hidden;
		}
		catch {}
	}

	/// <summary>
	/// Called from the worker: HideBin runs on that thread and the control changes are posted.
	/// canPlay fills the bar, otherwise it is emptied.
	/// </summary>
	private void Finish(string message, bool canPlay)
	{
		HideBin();
		Ui(delegate
		{
			busy = false;
			progress.Marquee = false;
			progress.Value = canPlay ? progress.Maximum : 0;
			progressLabel.Text = message;
			play.Enabled = canPlay;
			check.Enabled = true;
		});
	}

	/// <summary>
	/// Returns 32 lowercase hex characters, the same form as the lowered manifest and launcher.txt
	/// hashes it is compared with; FileShare.ReadWrite allows hashing a file another process has
	/// open for writing.
	/// </summary>
	private static string Md5Of(string file)
	{
		using (MD5 md5 = MD5.Create())
		using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024))
		{
			byte[] hash = md5.ComputeHash(fs);
			StringBuilder sb = new StringBuilder(32);
			foreach (byte b in hash) sb.Append(b.ToString("x2"));
			return sb.ToString();
		}
	}

	// pliki zapisywane przez klienta (minimapa) — wystarczy, ze istnieja, nie sa zastepowane
	private static bool KeptByClient(string path)
	{
		// Case-insensitive prefix match against a semicolon-separated list with empty items
		// dropped; e.g. a prefix "minimap/" matches "minimap/a.bmp". An empty list matches
		// nothing.
		foreach (string pre in Config.KeepIfExists.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			if (path.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) return true;
		return false;
	}

	/// <summary>
	/// Finds processes by file name, then compares the full path; if a process's module cannot be
	/// read, it is treated as the client running.
	/// </summary>
	private bool ClientRunning()
	{
		string name = Path.GetFileNameWithoutExtension(clientExe);
		foreach (Process p in Process.GetProcessesByName(name))
		{
			try { if (String.Equals(p.MainModule.FileName, clientExe, StringComparison.OrdinalIgnoreCase)) return true; }
			catch { return true; }
		}
		return false;
	}

	/// <summary>
	/// Runs on a background thread and ends every path through Finish, which clears busy.
	/// </summary>
	private void UpdateWorker()
	{
		// manifest z serwera
		string manifest;
		try
		{
			using (WebClient wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;
				manifest = wc.DownloadString(Config.UpdateUrl + "manifest.txt?t=" + DateTime.Now.Ticks);
			}
		}
		catch
		{
			// Without a manifest, play is allowed only if the client executable exists.
			bool grac = File.Exists(clientExe);
			Finish(grac
				? "Nie udało się sprawdzić aktualizacji (strona serwera nie odpowiada). Możesz grać na obecnej wersji."
				: "Brak klienta i nie da się go pobrać. Sprawdź połączenie z serwerem.", grac);
			return;
		}
		List<Entry> entries = new List<Entry>();
		string version = "";
		// Lines are either "wersja=..." or "md5 size path" split at the first two spaces, so paths
		// may contain spaces; e.g. "ABC... 1024 data/x.dat" gives the lowered hash, size 1024 and
		// path data/x.dat. Lines with missing fields or a non-numeric size are skipped.
		foreach (string raw in manifest.Replace("\r", "").Split('\n'))
		{
			string line = raw.Trim();
			if (line.Length == 0) continue;
			if (line.StartsWith("wersja=")) { version = line.Substring(7); continue; }
			int sp = line.IndexOf(' '), sp2 = sp < 0 ? -1 : line.IndexOf(' ', sp + 1);
			if (sp <= 0 || sp2 <= sp) continue;
			Entry en = new Entry();
			en.Md5 = line.Substring(0, sp).ToLowerInvariant();
			long size;
			if (!long.TryParse(line.Substring(sp + 1, sp2 - sp - 1), out size)) continue;
			en.Size = size;
			en.Path = line.Substring(sp2 + 1);
			// Paths containing ".." or rooted paths are dropped so every target stays under bin.
			if (en.Path.Contains("..") || Path.IsPathRooted(en.Path)) continue;
			entries.Add(en);
		}
		if (entries.Count == 0)
		{
			Finish("Lista plików na serwerze jest pusta. Możesz grać na obecnej wersji.", File.Exists(clientExe));
			return;
		}

		// ostatnia kontrola: przy tym samym rozmiarze i czasie zapisu md5 znane od razu, inaczej licz
		Dictionary<string, string[]> index = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
		// Index lines are length|ticks|md5|path, split into at most four parts so a path may
		// contain '|'; keys ignore case, and a later duplicate line replaces an earlier one.
		try
		{
			if (File.Exists(indexFile))
				foreach (string ln in File.ReadAllLines(indexFile, Encoding.UTF8))
				{
					string[] f = ln.Split(new char[] { '|' }, 4);
					if (f.Length == 4) index[f[3]] = f;
				}
		}
		catch {}

		// co trzeba dociagnac
		List<Entry> todo = new List<Entry>();
		// done collects the new index lines, one per file verified or downloaded; client-kept
		// files are never added.
		List<string> done = new List<string>();
		long todoBytes = 0;
		for (int i = 0; i < entries.Count; i++)
		{
			Entry en = entries[i];
			// Progress is posted every 50 files; d copies i because the delegate runs later and
			// would otherwise see the shared loop variable.
			if (i % 50 == 0) { int d = i; Ui(delegate { progressLabel.Text = "Sprawdzam pliki: " + d + " / " + entries.Count; }); }
			string local = Path.Combine(bin, en.Path.Replace('/', Path.DirectorySeparatorChar));
			bool ok = false;
			try
			{
				// An existing client-kept file is accepted without hashing; a missing one is
				// downloaded like any other file.
				if (File.Exists(local) && KeptByClient(en.Path))
				{
					ok = true;                                // plik zapisywany przez klienta: istnieje, wystarczy
				}
				else if (File.Exists(local))
				{
					FileInfo fi = new FileInfo(local);
					string md5 = null;
					string[] rec;
					// The cached hash is used only when both length and write ticks match the
					// record; otherwise the file is hashed only if its size equals the manifest
					// size, and a different size leaves md5 null, so the file is refetched.
					if (index.TryGetValue(en.Path, out rec) && rec[0] == fi.Length.ToString() && rec[1] == fi.LastWriteTimeUtc.Ticks.ToString()) md5 = rec[2];
					else if (fi.Length == en.Size) md5 = Md5Of(local);
					if (md5 == en.Md5)
					{
						ok = true;
						done.Add(fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + md5 + "|" + en.Path);
					}
				}
			}
			catch {}
			if (!ok) { todo.Add(en); todoBytes += en.Size; }
		}

		// A running client blocks only when something must be replaced.
		if (todo.Count > 0 && ClientRunning())
		{
			Finish("Jest aktualizacja, ale gra jest włączona. Zamknij grę i kliknij \"Sprawdź pliki\".", false);
			return;
		}

		long got = 0; int gotN = 0;
		// A 1000-step bar lets progress be shown in tenths of a percent.
		if (todo.Count > 0) Ui(delegate { progress.Marquee = false; progress.Maximum = 1000; progress.Value = 0; });
		foreach (Entry en in todo)
		{
			string local = Path.Combine(bin, en.Path.Replace('/', Path.DirectorySeparatorChar));
			// Downloads go to a temporary name, and the target is replaced only after the hash
			// matches.
			string tmp = local + ".pobieranie";
			bool pobrany = false;
			// Up to three attempts, with a one-second pause after each failure except the last.
			for (int proba = 0; proba < 3 && !pobrany; proba++)
			{
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(local));
					// Server files are named by their MD5, so identical content under different
					// paths shares one download URL.
					using (WebClient wc = new WebClient()) wc.DownloadFile(Config.UpdateUrl + "pliki/" + en.Md5 + ".bin", tmp);
					if (Md5Of(tmp) != en.Md5) throw new Exception("zły plik");
					if (File.Exists(local)) File.Delete(local);
					File.Move(tmp, local);
					FileInfo fi = new FileInfo(local);
					done.Add(fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + en.Md5 + "|" + en.Path);
					pobrany = true;
				}
				catch (Exception ex)
				{
					try { File.Delete(tmp); } catch {}
					if (proba == 2)
					{
						// On the final failure the index is saved for the files done so far, so
						// the next run need not rehash them; cleanup is skipped.
						SaveIndex(done);
						Finish("Nie udało się pobrać pliku " + en.Path + " (" + ex.Message + "). Spróbuj ponownie: \"Sprawdź pliki\".", false);
						return;
					}
					Thread.Sleep(1000);
				}
			}
			// Progress counts manifest sizes, not bytes actually received.
			got += en.Size; gotN++;
			long gotC = got; int gotNC = gotN;
			Ui(delegate
			{
				// e.g. 20 MB of 50 MB gives 400; a zero total shows a full bar.
				progress.Value = todoBytes > 0 ? (int)Math.Min(1000, gotC * 1000 / todoBytes) : 1000;
				progressLabel.Text = "Pobieram aktualizację: " + gotNC + " / " + todo.Count + " plików (" + Mb(gotC) + " / " + Mb(todoBytes) + ")";
			});
		}

		// sprzatanie: pliki, ktore serwer usunal z listy
		Dictionary<string, bool> keep = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
		// Only paths recorded in the previous index and missing from the new manifest are deleted;
		// untracked files in bin are never touched.
		foreach (Entry en in entries) keep[en.Path] = true;
		foreach (string oldPath in index.Keys)
			if (!keep.ContainsKey(oldPath))
				try { File.Delete(Path.Combine(bin, oldPath.Replace('/', Path.DirectorySeparatorChar))); } catch {}

		// Rewrites the whole index from done as UTF-8 without a byte order mark; failures are
		// ignored and only cost rehashing next time.
		SaveIndex(done);
		string v = version.Length > 0 ? " (wersja " + version + ")" : "";
		// The message reports whether anything was downloaded, and the version suffix is added
		// only when the manifest gave one.
		Finish(todo.Count > 0 ? "Gra zaktualizowana" + v + ". Kliknij GRAJ." : "Masz najnowszą wersję" + v + ". Kliknij GRAJ.", true);
	}

	private void SaveIndex(List<string> lines)
	{
		try { File.WriteAllLines(indexFile, lines.ToArray(), new UTF8Encoding(false)); }
		catch {}
	}

	/// <summary>
	/// e.g. 5242880 bytes gives "5.0 MB"; the decimal separator follows the current culture.
	/// </summary>
	private static string Mb(long bytes) { return (bytes / 1048576.0).ToString("0.0") + " MB"; }

	private void StartGame()
	{
		// A missing client shows an error and keeps the launcher open.
		if (!File.Exists(clientExe))
		{
			MessageBox.Show("Brakuje pliku " + Config.ClientExe + ". Kliknij \"Sprawdź pliki\".", Config.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
			return;
		}
		try
		{
			ProcessStartInfo psi = new ProcessStartInfo(clientExe);
			// The working directory is the client's own folder; UseShellExecute false starts the
			// executable directly.
			psi.WorkingDirectory = Path.GetDirectoryName(clientExe);
			psi.UseShellExecute = false;
			CrashReport.Prepare(bin);
			// CrashReport.Prepare runs before the start; the started process is kept in
			// Program.Game and the form closes only if the start did not throw.
			Program.Game = Process.Start(psi);
			Close();
		}
		catch (Exception ex)
		{
			MessageBox.Show("Nie udało się uruchomić gry: " + ex.Message, Config.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
