#!/usr/bin/env python3
"""Stand-in for the Branelin timetable site (https://branelin.example), for running and testing
AlriLin on this machine. It serves only what BranelinApi calls: POST /api/login, GET and PUT
/api/timetable. Accounts come from accounts.json beside this file; sessions and task lists live in
memory while the server runs. Usage: branelin_server.py CERT KEY [PORT]"""
import http.server, json, os, secrets, ssl, sys, threading, time
from email.utils import formatdate

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "accounts.json"), encoding="utf-8") as f:
    ACCOUNTS = {a["name"]: a for a in json.load(f)}
SESSIONS = {}                                  # sid -> account name
TASKS = {name: [] for name in ACCOUNTS}        # account name -> task list
LOCK = threading.Lock()


def user_of(a):
    return {"id": a["id"], "name": a["name"], "avatar": "", "levelName": a["levelName"]}


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def reply(self, status, obj, cookie=None):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        if cookie:
            self.send_header("Set-Cookie", cookie)
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        try:
            return json.loads(self.rfile.read(n).decode("utf-8") or "null")
        except ValueError:
            return None

    def account(self):
        for part in (self.headers.get("Cookie") or "").split(";"):
            k, _, v = part.strip().partition("=")
            if k == "sid" and v in SESSIONS:
                return SESSIONS[v]
        return None

    def do_POST(self):
        if self.path != "/api/login":
            return self.reply(404, {"error": "没有这个接口"})
        b = self.body()
        if not isinstance(b, dict):
            return self.reply(400, {"error": "请求格式不正确"})
        a = ACCOUNTS.get(b.get("name"))
        if a is None or a["password"] != b.get("password"):
            return self.reply(401, {"error": "账号或密码错误"})
        sid = secrets.token_hex(16)
        with LOCK:
            SESSIONS[sid] = a["name"]
        expires = formatdate(time.time() + 3 * 86400, usegmt=True)
        self.reply(200, {"user": user_of(a)},
                   "sid=%s; Path=/; Secure; HttpOnly; Expires=%s" % (sid, expires))

    def do_GET(self):
        if self.path != "/api/timetable":
            return self.reply(404, {"error": "没有这个接口"})
        name = self.account()
        if name is None:
            return self.reply(401, {"error": "请先登录"})
        with LOCK:
            self.reply(200, {"user": user_of(ACCOUNTS[name]), "tasks": TASKS[name]})

    def do_PUT(self):
        if self.path != "/api/timetable":
            return self.reply(404, {"error": "没有这个接口"})
        name = self.account()
        if name is None:
            return self.reply(401, {"error": "请先登录"})
        b = self.body()
        if not isinstance(b, dict) or not isinstance(b.get("tasks"), list):
            return self.reply(400, {"error": "请求格式不正确"})
        tasks = []
        for t in b["tasks"]:
            t = {k: t.get(k) for k in ("id", "name", "detail", "start", "end", "done", "ci")}
            if not t["id"]:
                t["id"] = "t" + secrets.token_hex(6)
            tasks.append(t)
        with LOCK:
            TASKS[name] = tasks
        self.reply(200, {"ok": True})


if __name__ == "__main__":
    port = int(sys.argv[3]) if len(sys.argv) > 3 else 443
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(sys.argv[1], sys.argv[2])
    server.socket = ctx.wrap_socket(server.socket, server_side=True)
    print("branelin stand-in on https://127.0.0.1:%d" % port, flush=True)
    server.serve_forever()
