"""Stand-ins for the servers the launcher talks to, each run on this machine as its own process:
  aktualizacje SRC OUT  update folder (HTTP, port 8080): builds OUT/templates/otsdark/aktualizacje-1525/
                        from SRC (pliki/ = files of bin/, wiadomosci.txt, wersja, launcher.exe) and serves OUT
  strona CERT KEY LOG   server website (HTTPS, port 443): GET launcher-status asks the game server,
                        POST klient-bledy appends the JSON it gets to LOG
  gra                   game server (port 7171): counts connected players, answers "status" with the count
  discord LOG           Discord client: the discord-ipc-0 pipe as a Unix socket, logs each frame to LOG
"""
import hashlib, http.server, os, shutil, socket, socketserver, ssl, struct, sys, threading

def aktualizacje(src, out):
	base = os.path.join(out, "templates", "otsdark", "aktualizacje-1525")
	os.makedirs(os.path.join(base, "pliki"), exist_ok=True)
	lines = []
	if os.path.exists(os.path.join(src, "wersja")):
		lines.append("wersja=" + open(os.path.join(src, "wersja")).read().strip())
	pliki = os.path.join(src, "pliki")
	for d, _, names in os.walk(pliki):
		for n in sorted(names):
			p = os.path.join(d, n)
			md5 = hashlib.md5(open(p, "rb").read()).hexdigest()
			shutil.copyfile(p, os.path.join(base, "pliki", md5 + ".bin"))
			lines.append("%s %d %s" % (md5, os.path.getsize(p), os.path.relpath(p, pliki).replace(os.sep, "/")))
	open(os.path.join(base, "manifest.txt"), "w").write("\n".join(lines) + "\n")
	if os.path.exists(os.path.join(src, "wiadomosci.txt")):
		shutil.copyfile(os.path.join(src, "wiadomosci.txt"), os.path.join(base, "wiadomosci.txt"))
	if os.path.exists(os.path.join(src, "launcher.exe")):
		shutil.copyfile(os.path.join(src, "launcher.exe"), os.path.join(base, "launcher.bin"))
		open(os.path.join(base, "launcher.txt"), "w").write(hashlib.md5(open(os.path.join(src, "launcher.exe"), "rb").read()).hexdigest())
	handler = lambda *a: Logged(*a, directory=out)
	gotowy(http.server.ThreadingHTTPServer(("", 8080), handler)).serve_forever()

class Logged(http.server.SimpleHTTPRequestHandler):
	def log_message(self, fmt, *args):
		print(self.command, self.path.split("?")[0], flush=True)

def strona(cert, key, log):
	class Strona(Logged):
		def do_GET(self):
			if not self.path.startswith("/launcher-status"): return self.send_error(404)
			try:
				with socket.create_connection(("localhost", 7171), 2) as s:
					s.sendall(b"status\n")
					body = "online=1 players=%s" % s.recv(32).decode().strip()
			except OSError:
				body = "online=0"
			self.answer(body)
		def do_POST(self):
			if self.path != "/klient-bledy": return self.send_error(404)
			data = self.rfile.read(int(self.headers["Content-Length"]))
			with open(log, "ab") as f: f.write(data + b"\n")
			self.answer("ok")
		def answer(self, body):
			self.send_response(200)
			self.send_header("Content-Length", str(len(body)))
			self.end_headers()
			self.wfile.write(body.encode())
	srv = http.server.ThreadingHTTPServer(("", 443), Strona)
	ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
	ctx.load_cert_chain(cert, key)
	srv.socket = ctx.wrap_socket(srv.socket, server_side=True)
	gotowy(srv).serve_forever()

def gra():
	players = set()
	class Gracz(socketserver.BaseRequestHandler):
		def handle(self):
			players.add(self)
			try:
				while True:
					line = self.request.recv(64)
					if not line: break
					if line.startswith(b"status"): self.request.sendall(b"%d\n" % (len(players) - 1))
			finally:
				players.discard(self)
	socketserver.ThreadingTCPServer.allow_reuse_address = True
	gotowy(socketserver.ThreadingTCPServer(("", 7171), Gracz)).serve_forever()

def discord(log):
	path = os.path.join(os.environ.get("TMPDIR", "/tmp"), "CoreFxPipe_discord-ipc-0")
	if os.path.exists(path): os.remove(path)
	srv = socket.socket(socket.AF_UNIX)
	srv.bind(path)
	srv.listen()
	gotowy(srv)
	while True:
		c, _ = srv.accept()
		threading.Thread(target=rozmowa, args=(c, log), daemon=True).start()

def rozmowa(c, log):
	f = c.makefile("rb")
	while True:
		head = f.read(8)
		if len(head) < 8: break
		op, n = struct.unpack("<ii", head)
		body = f.read(n).decode()
		with open(log, "a") as l: l.write("%d %s\n" % (op, body))
		reply = b'{"evt":"READY"}' if op == 0 else body.encode()
		c.sendall(struct.pack("<ii", 1, len(reply)) + reply)

def gotowy(srv):
	print("gotowy", flush=True)   # listening: the caller may connect now
	return srv

if __name__ == "__main__":
	globals()[sys.argv[1]](*sys.argv[2:])
