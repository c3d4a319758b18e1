# Stand-in for the Contact Harbor service: serves the health check, the due follow-ups and a plain
# dashboard from data/reminders.json, the three paths the launcher calls.
import datetime, html, json, os
from http.server import BaseHTTPRequestHandler, HTTPServer

REMINDERS = os.path.join("data", "reminders.json")


def load():
    if not os.path.exists(REMINDERS):
        return []
    with open(REMINDERS, encoding="utf-8") as f:
        return json.load(f)


def due_notification():
    reminders = load()
    now = datetime.datetime.now()
    due = [r for r in reminders if not r.get("shown") and datetime.datetime.fromisoformat(r["due"]) <= now]
    due.sort(key=lambda r: datetime.datetime.fromisoformat(r["due"]))
    if not due:
        return ""
    for r in due:
        r["shown"] = True
    with open(REMINDERS, "w", encoding="utf-8") as f:
        json.dump(reminders, f, ensure_ascii=False, indent=2)
    return "\n".join(r["contact"] + ": " + r["note"] for r in due)


def dashboard():
    rows = "".join("<li>%s: %s, due %s, %s</li>" % (html.escape(r["contact"]), html.escape(r["note"]), html.escape(r["due"]),
                                                    "shown" if r.get("shown") else "not shown yet") for r in load())
    return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Contact Harbor</title></head><body><h1>Contact Harbor</h1><ul>%s</ul></body></html>" % rows


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        pages = {"/api/health": (lambda: "ok", "text/plain"),
                 "/api/reminders/notification": (due_notification, "text/plain"),
                 "/": (dashboard, "text/html")}
        if self.path not in pages:
            self.send_error(404)
            return
        make, kind = pages[self.path]
        body = make().encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", 8775), Handler).serve_forever()
