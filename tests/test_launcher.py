"""Drives the built "Podcast USB.exe" under Mono as a user would: each test has its own HOME, so
Mono's registry and the app's data folder are its own. Run under xvfb-run (see README.md)."""
import ctypes, json, os, re, shutil, signal, subprocess, time, urllib.request
import xml.etree.ElementTree as ElementTree
from pathlib import Path
import pytest

BUILD = Path(__file__).resolve().parent.parent / "bin" / "Debug" / "net48"
LINK = "podcastusb://audiobook?server=https://books.example/library/&id=42"


@pytest.fixture(scope="session")
def ready(tmp_path_factory):
    """A copy of the build output whose first-time setup has been run."""
    folder = tmp_path_factory.mktemp("ready") / "app"
    shutil.copytree(BUILD, folder, symlinks=True)
    subprocess.run([folder / "WindowsPowerShell/v1.0/powershell.exe", "-NoProfile", "-File", folder / "Setup.ps1"], check=True)
    return folder


@pytest.fixture
def home(tmp_path):
    (tmp_path / "home").mkdir()
    return tmp_path / "home"


def start(folder, home, *args):
    environment = dict(os.environ, HOME=str(home), MONO_IOMAP="all")
    environment.pop("XDG_DATA_HOME", None)
    return subprocess.Popen(["mono", "Podcast USB.exe", *args], cwd=folder, env=environment)


def data(home):
    return home / ".local/share/PodcastUSB"


def wait(condition, seconds=30):
    end = time.monotonic() + seconds
    while time.monotonic() < end:
        result = condition()
        if result:
            return result
        time.sleep(0.3)
    raise AssertionError("timed out")


def windows(title):
    found = subprocess.run(["xdotool", "search", "--onlyvisible", "--name", "^" + re.escape(title) + "$"], capture_output=True, text=True)
    return [int(line) for line in found.stdout.split()]


def text(window):
    """What the window shows, read off a screenshot."""
    picture = subprocess.run(["import", "-window", str(window), "png:-"], capture_output=True, check=True).stdout
    words = subprocess.run(["tesseract", "-", "-"], input=picture, capture_output=True, check=True).stdout.decode()
    return " ".join(words.split())


def find(title, words):
    """The window with this title that shows these words, once one does."""
    return wait(lambda: next((window for window in windows(title) if words in text(window)), None))


def keys(window, *names):
    subprocess.run(["xdotool", "windowfocus", "--sync", str(window)], check=True)
    time.sleep(0.3)
    subprocess.run(["xdotool", "key", *names], check=True)


def click_close(window):
    """Clicks the close box: WM_DELETE_WINDOW sent to the window, as a window manager does."""
    x = ctypes.CDLL("libX11.so.6")
    x.XOpenDisplay.restype = ctypes.c_void_p
    x.XInternAtom.restype = ctypes.c_ulong
    x.XInternAtom.argtypes = [ctypes.c_void_p, ctypes.c_char_p, ctypes.c_int]
    x.XSendEvent.argtypes = [ctypes.c_void_p, ctypes.c_ulong, ctypes.c_int, ctypes.c_long, ctypes.c_void_p]
    x.XCloseDisplay.argtypes = [ctypes.c_void_p]

    class ClientMessage(ctypes.Structure):
        _fields_ = [("type", ctypes.c_int), ("serial", ctypes.c_ulong), ("send_event", ctypes.c_int),
                    ("display", ctypes.c_void_p), ("window", ctypes.c_ulong), ("message_type", ctypes.c_ulong),
                    ("format", ctypes.c_int), ("data", ctypes.c_long * 5), ("padding", ctypes.c_long * 12)]
    display = x.XOpenDisplay(None)
    message = ClientMessage(type=33, display=display, window=window, format=32,
                            message_type=x.XInternAtom(display, b"WM_PROTOCOLS", 0))
    message.data[0] = x.XInternAtom(display, b"WM_DELETE_WINDOW", 0)
    x.XSendEvent(display, window, 0, 0, ctypes.byref(message))
    x.XCloseDisplay(display)


def open_app(folder, home, *args):
    """Starts the launcher and waits until the window shows the worker's page."""
    launcher = start(folder, home, *args)
    window = find("Podcast USB", "Ready. No task is running.")
    return launcher, window, json.loads((data(home) / "session.json").read_text())


def call(session, path, body):
    address, token = session["url"].split("#")
    request = urllib.request.Request(address + path, body and json.dumps(body).encode(), {"X-App-Token": token})
    return json.load(urllib.request.urlopen(request))


def running(pid):
    try:
        os.kill(pid, 0)
        return True
    except ProcessLookupError:
        return False


def test_refused_links_exit_with_1_and_the_start_registers_the_protocol(ready, home):
    long_id = "a" * 201
    for link in ["https://audiobook?server=https://x.example/&id=1", "podcastusb://episode?server=https://x.example/&id=1",
                 "podcastusb://audiobook?server=ftp://x.example/&id=1", "podcastusb://audiobook?server=https://me:pw@x.example/&id=1",
                 "podcastusb://audiobook?server=https%3A%2F%2Fx.example%2F%3Fa%3Db&id=1",
                 "podcastusb://audiobook?server=https%3A%2F%2Fx.example%2F%23top&id=1",
                 "podcastusb://audiobook?server=https://x.example/", f"podcastusb://audiobook?server=https://x.example/&id={long_id}"]:
        assert start(ready, home, link).wait(60) == 1, link
        assert not (data(home) / "book-handoff.json").exists(), link
    keys_folder = home / ".mono/registry/CurrentUser/software/classes/podcastusb"
    values = {value.get("name"): value.text or "" for value in ElementTree.parse(keys_folder / "values.xml").getroot()}
    assert values == {"": "URL:Podcast USB", "URL Protocol": ""}
    command = ElementTree.parse(keys_folder / "shell/open/command/values.xml").getroot()[0].text
    assert command == f'"{ready / "Podcast USB.exe"}" "%1"'


def test_first_start_runs_setup_and_a_failed_setup_stops(tmp_path, home):
    fresh = tmp_path / "fresh"
    shutil.copytree(BUILD, fresh, symlinks=True)
    launcher, window, session = open_app(fresh, home)
    for part in ["runtime/pythonw.exe", "tools/ffmpeg.exe", "tools/ffprobe.exe", "desktop-ready.json"]:
        assert (fresh / part).exists(), part
    click_close(window)
    assert launcher.wait(30) == 0

    broken = tmp_path / "broken"
    shutil.copytree(BUILD, broken, symlinks=True)
    (broken / "Setup.ps1").unlink()
    launcher = start(broken, home)
    warning = find("Podcast USB", "First-time setup could not finish")
    keys(warning, "Return")
    assert launcher.wait(30) == 1


def test_link_is_handed_to_the_worker_and_an_idle_close_quits_it(ready, home):
    launcher, window, session = open_app(ready, home, LINK)
    assert "Audiobook 42 from https://books.example/library" in text(window)
    assert not (data(home) / "book-handoff.json").exists()
    click_close(window)
    assert launcher.wait(30) == 0
    wait(lambda: not running(session["pid"]), 10)


def test_close_while_busy_keeps_running_finishes_or_cancels(ready, home, tmp_path):
    source, usb = tmp_path / "source", tmp_path / "usb"
    source.mkdir()
    for number in range(3):
        (source / f"episode{number}.mp3").write_bytes(os.urandom(200_000))
    for choice in ["finish", "cancel"]:
        shutil.rmtree(usb, ignore_errors=True)
        usb.mkdir()
        (usb / "kept.mp3").write_bytes(b"old")
        launcher, window, session = open_app(ready, home)
        call(session, "api/prepare", {"source": str(source), "usb": str(usb), "rate": 60_000})
        click_close(window)
        prompt = find("Close Podcast USB?", "USB update:")
        if choice == "finish":
            keys(prompt, "Return")
            wait(lambda: not windows("Close Podcast USB?"))
            assert windows("Podcast USB") == [window] and call(session, "api/status", None)["busy"]
            click_close(window)
            prompt = find("Close Podcast USB?", "Something is still running")
        keys(prompt, "Tab", "Return") if choice == "finish" else keys(prompt, "Tab", "Tab", "Return")
        assert launcher.wait(60) == 0
        after = sorted(path.name for path in usb.iterdir())
        assert after == (["episode0.mp3", "episode1.mp3", "episode2.mp3", "kept.mp3"] if choice == "finish" else ["kept.mp3"])
        assert (usb / "kept.mp3").read_bytes() == b"old"


REFUSING_WORKER = """
import http.server, json, os
class Worker(http.server.BaseHTTPRequestHandler):
    def answer(self, code, body):
        self.send_response(code)
        self.end_headers()
        self.wfile.write(json.dumps(body).encode())
    def do_GET(self):
        self.answer(200, {"busy": True, "kind": "prepare", "message": "Copying.", "can_cancel": True})
    def do_POST(self):
        self.answer(409, {"error": "The worker refused to close."})
    def log_message(self, *args):
        pass
server = http.server.HTTPServer(("127.0.0.1", 0), Worker)
with open(os.path.expanduser("~/.local/share/PodcastUSB/session.json"), "w") as file:
    json.dump({"pid": os.getpid(), "url": f"http://127.0.0.1:{server.server_port}/#{'t' * 24}"}, file)
server.serve_forever()
"""


def test_a_refused_close_shows_the_workers_error(ready, home, tmp_path):
    folder = tmp_path / "app"
    shutil.copytree(ready, folder, symlinks=True)
    (folder / "app.py").write_text(REFUSING_WORKER)
    launcher = start(folder, home)
    window = find("Podcast USB", "Copying.")
    session = json.loads((data(home) / "session.json").read_text())
    click_close(window)
    keys(find("Close Podcast USB?", "stops preparation"), "Tab", "Tab", "Return")
    keys(find("Podcast USB", "The worker refused to close."), "Return")
    time.sleep(2)
    assert launcher.poll() is None and windows("Podcast USB") == [window]
    launcher.kill()
    os.kill(session["pid"], signal.SIGKILL)


def test_a_worker_that_stops_on_its_own_closes_the_window(ready, home):
    launcher, window, session = open_app(ready, home)
    os.kill(session["pid"], signal.SIGKILL)
    keys(find("Podcast USB", "The background program stopped unexpectedly"), "Return")
    assert launcher.wait(30) == 0


def test_a_worker_that_does_not_start_closes_the_window(ready, home, tmp_path):
    folder = tmp_path / "app"
    shutil.copytree(ready, folder, symlinks=True)
    (folder / "app.py").unlink()
    launcher = start(folder, home)
    keys(find("Podcast USB", "The background program did not start"), "Return")
    assert launcher.wait(30) == 0
