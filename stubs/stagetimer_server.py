#!/usr/bin/env python3
"""Stand-in for a stagetimer room (not the real service or desktop app): a small HTTP server on
127.0.0.1 that keeps one room with one timer and its messages on its own clock. It answers the
desktop probe /v1/time/focused and the v1 calls StagetimerClient makes (get_status,
get_all_messages, get_timer), each with room_id in the query and the key in X-API-Key: a wrong key
gives 401 on every path, an unknown room or path 404. Times are Unix milliseconds on the server's clock.

Control calls change the state: /v1/start, /v1/pause and /v1/show_message?text=... (an empty text
hides the message); they take the same room_id and key.
"""
import argparse
import threading
import time
from urllib.parse import parse_qs, urlparse

from json_http import JsonHandler, serve


def now_ms():
    return int(time.time() * 1000)


class Room:
    def __init__(self, name, duration_ms):
        self.lock = threading.Lock()
        self.timer = {"_id": "t1", "name": name, "duration": duration_ms}
        self.start = now_ms()
        self.finish = self.start + duration_ms
        self.pause = 0
        self.running = True
        self.messages = []

    def control(self, action, query):
        with self.lock:
            t = now_ms()
            if action == "pause" and self.running:
                self.running, self.pause = False, t
            elif action == "start" and not self.running:
                # The finish moves on by the time spent paused.
                self.finish += t - self.pause if self.pause else 0
                self.running, self.pause = True, 0
            elif action == "show_message":
                text = query.get("text", [""])[-1]
                for m in self.messages:
                    m["showing"] = False
                if text:
                    self.messages.append({"_id": "m%d" % len(self.messages), "text": text, "showing": True})

    def status(self):
        with self.lock:
            return {"timer_id": self.timer["_id"], "running": self.running, "start": self.start,
                    "finish": self.finish, "pause": self.pause, "server_time": now_ms()}


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=6600)
    ap.add_argument("--room", default="ROOM1")
    ap.add_argument("--key", default="secret-key")
    ap.add_argument("--timer-name", default="Panel")
    ap.add_argument("--minutes", type=float, default=5)
    args = ap.parse_args()
    room = Room(args.timer_name, int(args.minutes * 60000))

    class Handler(JsonHandler):
        def do_GET(self):
            url = urlparse(self.path)
            path = url.path.rstrip("/")
            query = parse_qs(url.query)
            if path == "/v1/time/focused":
                st = room.status()
                left = st["finish"] - (st["server_time"] if st["running"] else st["pause"])
                return self.reply(200, {"current": left, "running": st["running"]})
            if self.headers.get("X-API-Key") != args.key:
                return self.reply(401, {"message": "invalid api key"})
            if not path.startswith("/v1/"):
                return self.reply(404, {"message": "not found"})
            if query.get("room_id", [""])[-1] != args.room:
                return self.reply(404, {"message": "room not found"})
            call = path[len("/v1/"):]
            if call == "get_status":
                return self.reply(200, dict(room.status(), ok=True))
            if call == "get_all_messages":
                with room.lock:
                    return self.reply(200, {"ok": True, "messages": [dict(m) for m in room.messages]})
            if call == "get_timer":
                if query.get("timer_id", [""])[-1] != room.timer["_id"]:
                    return self.reply(404, {"message": "timer not found"})
                return self.reply(200, dict(room.timer, ok=True))
            if call in ("start", "pause", "show_message"):
                room.control(call, query)
                return self.reply(200, {"ok": True})
            self.reply(404, {"message": "not found"})

    serve(args.port, Handler)


if __name__ == "__main__":
    main()
