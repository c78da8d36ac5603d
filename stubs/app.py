# Stand-in for Podcast USB's background program (app.py), the local web server that the desktop launcher starts and shows.
"""It serves a small page and the api/ calls the launcher makes (status, request-close, quit), and runs
one kind of task, a USB update ("prepare"), that copies a folder onto the USB stick through a
staging folder. Python 3 standard library only."""
import argparse, html, json, os, secrets, shutil, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA = os.path.join(os.environ.get("XDG_DATA_HOME") or os.path.expanduser("~/.local/share"), "PodcastUSB")
STAGING = ".podcastusb-staging"
TOKEN = secrets.token_urlsafe(24)
lock = threading.Lock()
state, close_mode, book = {}, None, None


def set_idle(message):
    state.clear()
    state.update(busy=False, kind="idle", message=message, can_cancel=False, committing=False, preparation_eta=None,
                 processing_queue_eta=None, processing_title="", processing_eta=None, download_eta=0,
                 transfer={"batch_percent": 0, "batch_eta": None})


def stop_if_cancelled(staging):
    """A cancel removes the staging folder, so the USB stays as it was, and ends the worker."""
    if close_mode == "cancel":
        shutil.rmtree(staging)
        os._exit(0)


def prepare(source, usb, rate):
    """Copies each file of source in chunks into a staging folder inside usb, at rate bytes per second
    when one is given, then commits by moving the staged files into usb."""
    names = sorted(name for name in os.listdir(source) if os.path.isfile(os.path.join(source, name)))
    total = sum(os.path.getsize(os.path.join(source, name)) for name in names) or 1
    staging = os.path.join(usb, STAGING)
    os.makedirs(staging, exist_ok=True)
    chunk = max(1, min(65536, int(rate / 10))) if rate else 65536
    written, started = 0, time.monotonic()
    for number, name in enumerate(names, 1):
        size, done = os.path.getsize(os.path.join(source, name)), 0
        with open(os.path.join(source, name), "rb") as reader, open(os.path.join(staging, name), "wb") as writer:
            while data := reader.read(chunk):
                stop_if_cancelled(staging)
                writer.write(data)
                written, done = written + len(data), done + len(data)
                if rate:
                    time.sleep(max(0.0, started + written / rate - time.monotonic()))
                speed = written / max(time.monotonic() - started, 1e-6)
                with lock:
                    state.update(message=f"Preparing the USB update: copying {name} ({number} of {len(names)}).",
                                 processing_title=name, processing_eta=(size - done) / speed,
                                 preparation_eta=(total - written) / speed, processing_queue_eta=(total - written) / speed,
                                 transfer={"batch_percent": 100 * written / total, "batch_eta": (total - written) / speed})
    with lock:
        stop_if_cancelled(staging)
        state.update(message="Committing the USB update.", committing=True, can_cancel=False, processing_title="",
                     processing_eta=None)
    for name in names:
        os.replace(os.path.join(staging, name), os.path.join(usb, name))
    os.rmdir(staging)
    with lock:
        set_idle(f"USB update finished: {len(names)} files copied.")
        if close_mode:
            os._exit(0)


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, kind="application/json"):
        data = (json.dumps(body) if kind == "application/json" else body).encode()
        self.send_response(code)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def api(self, *paths):
        """True for one of these api/ calls with the app token; any other request has been answered."""
        if self.path not in paths:
            self.reply(404, {"error": "Not found."})
        elif not secrets.compare_digest(self.headers.get("X-App-Token", ""), TOKEN):
            self.reply(403, {"error": "A valid app token is required."})
        else:
            return True
        return False

    def do_GET(self):
        if self.path == "/":
            found = f"<p>Audiobook {html.escape(book['item'])} from {html.escape(book['server'])}</p>" if book else ""
            self.reply(200, f"<!doctype html><title>Podcast USB</title><h1>Podcast USB</h1>"
                            f"<p>{html.escape(state['message'])}</p>{found}", "text/html")
        elif self.api("/api/status"):
            with lock:
                self.reply(200, state)

    def do_POST(self):
        global close_mode
        if not self.api("/api/prepare", "/api/request-close", "/api/quit"):
            return
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        with lock:
            if self.path == "/api/prepare":
                if state["busy"]:
                    return self.reply(409, {"error": "A task is already running."})
                if not all(os.path.isdir(str(body.get(key))) for key in ("source", "usb")):
                    return self.reply(409, {"error": "The source or USB folder does not exist."})
                state.update(busy=True, kind="prepare", message="Preparing the USB update.", can_cancel=True)
                threading.Thread(target=prepare, args=(body["source"], body["usb"], body.get("rate")), daemon=True).start()
                return self.reply(200, state)
            if self.path == "/api/request-close" and body.get("mode") in ("finish", "cancel"):
                if body["mode"] == "cancel" and state["committing"]:
                    return self.reply(409, {"error": "The final USB update is finishing and cannot be cancelled now."})
                close_mode = body["mode"]
                self.reply(200, {"ok": True})
                if not state["busy"]:
                    os._exit(0)
                return
            if self.path == "/api/quit":
                if state["busy"]:
                    return self.reply(409, {"error": "A task is running."})
                self.reply(200, {"ok": True})
                os._exit(0)
        self.reply(400, {"error": "The close mode must be finish or cancel."})

    def log_message(self, *args):
        pass


def pick_up_handoff():
    """Takes the audiobook that a podcastusb: link handed over, if there is one."""
    global book
    handoff = os.path.join(DATA, "book-handoff.json")
    if os.path.exists(handoff):
        with open(handoff, encoding="utf-8") as file:
            book = json.load(file)
        os.remove(handoff)


def watch(parent):
    """Looks for handed-over audiobooks, and exits once the launcher is gone."""
    while True:
        pick_up_handoff()
        try:
            os.kill(parent, 0)
        except ProcessLookupError:
            os._exit(0)
        time.sleep(0.5)


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--desktop", action="store_true")
    parser.add_argument("--no-browser", action="store_true")
    parser.add_argument("--parent-pid", type=int, required=True)
    options = parser.parse_args()
    set_idle("Ready. No task is running.")
    os.makedirs(DATA, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    pick_up_handoff()
    threading.Thread(target=watch, args=(options.parent_pid,), daemon=True).start()
    session = os.path.join(DATA, "session.json")
    with open(session + ".tmp", "w", encoding="utf-8") as file:
        json.dump({"pid": os.getpid(), "url": f"http://127.0.0.1:{server.server_port}/#{TOKEN}"}, file)
    os.replace(session + ".tmp", session)
    server.serve_forever()
