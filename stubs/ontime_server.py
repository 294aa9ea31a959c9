#!/usr/bin/env python3
"""Stand-in for an Ontime server (not the real program): a small HTTP server on 127.0.0.1 that runs
one event timer on its own clock and answers the read calls that OntimeClient and
Discovery.Probe make. Newer API: /api/version and /api/poll. With --v1 it acts as a 1.x server:
/ontime/info and /ontime/poll, with the running time in seconds.

Control calls change the state: /api/start, /api/pause, /api/stop and
/api/message?timer.text=...&timer.visible=true&timer.blink=false&secondary=...
"""
import argparse
import threading
import time
from urllib.parse import parse_qs, urlparse

from json_http import JsonHandler, serve


class Timer:
    def __init__(self, title, duration_ms):
        self.lock = threading.Lock()
        self.title = title
        self.duration = duration_ms
        self.elapsed = 0.0
        self.started = time.monotonic()
        self.playback = "play"
        self.message = {"text": "", "visible": False, "blink": False, "secondarySource": None}
        self.secondary = ""

    def current(self):
        run = time.monotonic() - self.started if self.playback == "play" else 0
        return self.duration - (self.elapsed + run) * 1000

    def control(self, action):
        with self.lock:
            if action == "start" and self.playback != "play":
                self.started = time.monotonic()
                self.playback = "play"
            elif action == "pause" and self.playback == "play":
                self.elapsed += time.monotonic() - self.started
                self.playback = "pause"
            elif action == "stop":
                self.elapsed = 0.0
                self.playback = "stop"

    def set_message(self, query):
        with self.lock:
            for key, values in query.items():
                value = values[-1]
                if key == "secondary":
                    self.secondary = value
                elif key.startswith("timer."):
                    field = key[len("timer."):]
                    self.message[field] = value.lower() == "true" if field in ("visible", "blink") else value

    def poll(self):
        with self.lock:
            current = None if self.playback == "stop" else round(self.current())
            return {"payload": {
                "timer": {"current": current, "playback": self.playback, "duration": self.duration},
                "eventNow": {"title": self.title, "timeWarning": self.duration // 5, "timeDanger": self.duration // 10},
                "message": {"timer": dict(self.message), "secondary": self.secondary},
            }}

    def poll_v1(self):
        with self.lock:
            running = None if self.playback == "stop" else self.current() / 1000
            return {"running": running, "playback": self.playback, "title": self.title}


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=4001)
    ap.add_argument("--title", default="Keynote")
    ap.add_argument("--minutes", type=float, default=10)
    ap.add_argument("--v1", action="store_true")
    args = ap.parse_args()
    timer = Timer(args.title, int(args.minutes * 60000))

    class Handler(JsonHandler):
        def do_GET(self):
            url = urlparse(self.path)
            path = url.path.rstrip("/")
            if args.v1:
                if path == "/ontime/info":
                    return self.reply(200, {"serverPort": args.port, "networkInterfaces": []})
                if path == "/ontime/poll":
                    return self.reply(200, timer.poll_v1())
            else:
                if path == "/api/version":
                    return self.reply(200, {"payload": "3.0.0-standin"})
                if path == "/api/poll":
                    return self.reply(200, timer.poll())
                if path in ("/api/start", "/api/pause", "/api/stop"):
                    timer.control(path.rsplit("/", 1)[1])
                    return self.reply(200, {"payload": "success"})
                if path == "/api/message":
                    timer.set_message(parse_qs(url.query))
                    return self.reply(200, {"payload": "success"})
            self.reply(404, {"error": "not found"})

    serve(args.port, Handler)


if __name__ == "__main__":
    main()
