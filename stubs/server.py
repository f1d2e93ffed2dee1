#!/usr/bin/env python3
"""Stand-in for the marketplace server's order-print endpoint, for running and testing
Connect Order Print on one machine. It is not the real server: it serves the data in a JSON
file (default: data.json beside it) and keeps print attempts and order statuses in memory.

    python3 stubs/server.py [--port N] [DATA.json]

Binds 127.0.0.1 (port 8080 unless --port is given; 0 picks a free one). Every request is a POST
of JSON with the device key in the X-Connect-Print-Token header. The data file is read again
when it changes, so a new attempt reaches the program at its next poll; the states of attempts
already known are kept.
"""
import base64, hashlib, json, os, struct, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
IMAGES = ("connect_logo", "vendor_logo", "app_logo", "banner")


class Store:
    def __init__(self, path):
        self.path, self.stamp, self.data = path, None, {}
        self.states, self.messages, self.statuses = {}, {}, {}

    def load(self):
        stamp = os.stat(self.path).st_mtime_ns
        if stamp == self.stamp:
            return
        with open(self.path, encoding="utf-8") as f:
            self.data = json.load(f)
        self.stamp = stamp
        for a in self.data.get("attempts", []):
            self.states.setdefault((a["order_id"], a["attempt"]), "queued")
        for o in self.data.get("orders", []):
            self.statuses.setdefault(o["order_id"], o.get("status", ""))

    def status(self, code):
        return next((s for s in self.data.get("client_statuses", []) if s["code"] == code), {"code": code, "name": code, "color": ""})

    def order(self, order_id, language):
        """The order with texts in the language asked for: a text given as {language: text} takes
        that language, else the first one given."""
        source = next((o for o in self.data.get("orders", []) if o["order_id"] == order_id), None)
        if source is None:
            return None
        pick = lambda v: (v.get(language) or next(iter(v.values()), "")) if isinstance(v, dict) else v
        order = {k: pick(v) for k, v in source.items() if k != "items"}
        order["items"] = [{k: pick(v) for k, v in item.items()} for item in source.get("items", [])]
        status = self.status(self.statuses[order_id])
        order.update(status=status["code"], status_name=status["name"], status_color=status["color"], content_language=language)
        return order

    def newest(self, order_id):
        return [a["attempt"] for a in self.data.get("attempts", []) if a["order_id"] == order_id][-1]

    def branding(self):
        b = {k: self.data.get(k, "") for k in ("company", "storefronts", "slogan")}
        digest = hashlib.sha1(json.dumps(b, sort_keys=True).encode())
        for name in IMAGES:
            path = os.path.join(HERE, "branding", name + ".png")
            if os.path.exists(path):
                with open(path, "rb") as f:
                    png = f.read()
                digest.update(png)
                width, height = struct.unpack(">II", png[16:24])
                pos = {}
                for w in ("384", "576"):
                    variant = os.path.join(HERE, "branding", name + "-" + w + ".png")
                    if os.path.exists(variant):
                        with open(variant, "rb") as f:
                            data = f.read()
                        digest.update(data)
                        pos[w] = base64.b64encode(data).decode()
                b[name] = {"png": base64.b64encode(png).decode(), "pos": pos, "width": width, "height": height}
        b["revision"] = digest.hexdigest()[:12]
        return b


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        store = self.server.store
        with self.server.lock:
            store.load()
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
            if self.headers.get("X-Connect-Print-Token") != store.data.get("token"):
                return self.reply(401, {"ok": False, "error": "Unauthorized"})
            code, body = self.act(store, request)
            self.reply(code, body)

    def act(self, store, r):
        action, language = r.get("action"), r.get("language") or "hr"
        key = (r.get("order_id"), r.get("attempt"))
        if action == "poll":
            reply = {"ok": True, "company": store.data.get("company"), "storefronts": store.data.get("storefronts"),
                     "client_statuses": store.data.get("client_statuses", []), "languages": store.data.get("languages", []),
                     "jobs": [{"order_id": o, "attempt": a, "order": store.order(o, language)} for (o, a), s in store.states.items() if s == "queued"],
                     "order_statuses": [dict(order_id=o, status=s, status_name=store.status(s)["name"], status_color=store.status(s)["color"]) for o, s in store.statuses.items()]}
            branding = store.branding()
            if branding["revision"] != r.get("branding_revision"):
                reply["branding"] = branding
            return 200, reply
        if action == "languages":
            return 200, {"ok": True, "languages": store.data.get("languages", [])}
        if action == "order_details":
            order = store.order(r.get("order_id"), language)
            return (200, {"ok": True, "order": order}) if order else (404, {"ok": False, "error": "Narudžba ne postoji."})
        if action == "change_status":
            order_id, target = r.get("order_id"), r.get("target_status")
            if order_id not in store.statuses or r.get("expected_status") != store.statuses[order_id]:
                return 409, {"ok": False, "error": "Status narudžbe je u međuvremenu promijenjen."}
            if target not in [s["code"] for s in store.data.get("client_statuses", [])]:
                return 409, {"ok": False, "error": "Taj status nije dopušten."}
            store.statuses[order_id] = target
            s = store.status(target)
            return 200, {"ok": True, "updated_status": {"order_id": order_id, "status": target, "status_name": s["name"], "status_color": s["color"]}}
        if action not in ("received", "begin", "ack", "uncertain"):
            return 400, {"ok": False, "error": "Nepoznata radnja: %s" % action}
        if key not in store.states:
            return 404, {"ok": False, "error": "Nepoznat zadatak ispisa."}
        if action == "received":
            if store.states[key] == "queued":
                store.states[key] = "received"
            return 200, {"ok": True, "state": store.states[key], "obsolete": store.newest(key[0]) != key[1]}
        if action == "begin":
            granted = store.newest(key[0]) == key[1] and store.states[key] in ("queued", "received")
            if granted:
                store.states[key] = "printing"
            return 200, {"ok": True, "granted": granted, "state": store.states[key]}
        # ack or uncertain
        store.states[key] = "printed" if action == "ack" else "uncertain"
        if action == "uncertain":
            store.messages[key] = r.get("message")
        return 200, {"ok": True, "state": store.states[key]}

    def log_message(self, *args):
        pass


def main(argv):
    port, path = 8080, os.path.join(HERE, "data.json")
    while argv:
        arg = argv.pop(0)
        if arg == "--port":
            port = int(argv.pop(0))
        else:
            path = arg
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.store, server.lock = Store(path), threading.Lock()
    server.store.load()
    print("listening on http://127.0.0.1:%d/order-print.php" % server.server_port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main(sys.argv[1:])
