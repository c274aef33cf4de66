"""Stand-in for the city's office server (a game's server): records in memory, answers as ../shared/api.md says."""
import itertools
import json
from http.server import BaseHTTPRequestHandler, HTTPServer

ids = itertools.count(1)
lists = {"requests": [], "dispatches": [], "documents": []}


class Failure(Exception):
    pass


def find(name, data, *keys):
    found = [record for record in lists[name] if all(record[key] == data[key] for key in ("id",) + keys)]
    if not found:
        raise Failure(404, "Eintrag #%s gibt es nicht." % data["id"])
    return found


def handle(data):
    action, get = data["action"], lambda *keys: {key: data[key] for key in keys}
    if action == "overview":
        return lists
    if action == "office_request":
        lists["requests"].append(dict(get("kind", "request_purpose", "property_number", "applicant_discord_id", "reason"), id=str(next(ids)), status="offen"))
    elif action == "office_decide":
        request = find("requests", data)[0]
        request.update(status=data["decision"], decision_note=data["note"])
        if data["decision"] == "approved" and request["kind"] != "move":
            lists["documents"].append(dict(get("driver_classes"), id=str(next(ids)), kind=request["kind"], character_name=data["issue_character_name"]))
    elif action == "dispatch_create":
        job = dict(get("kind", "location", "priority"), id=str(next(ids)), status="offen")
        lists["dispatches"] += [dict(job, faction=faction, instructions=text) for faction, text in data["instructions"].items() if text]
    elif action in ("dispatch_status", "dispatch_resend"):
        find("dispatches", data, "faction")[0]["status"] = data.get("status", "offen")
    elif action == "dispatch_close":
        for job in find("dispatches", data):
            lists["dispatches"].remove(job)
    elif action == "rp_document_edit":
        find("documents", data)[0].update(get("character_name", "driver_classes"))
    else:
        raise Failure(400, "Unbekannte Aktion: " + action)
    return {"message": "Erledigt: " + action}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            status, answer = 200, handle(json.loads(self.rfile.read(int(self.headers["Content-Length"]))))
        except Failure as failure:
            status, answer = failure.args[0], {"message": failure.args[1]}
        self.send_response(status)
        self.end_headers()
        self.wfile.write(json.dumps(answer).encode())


HTTPServer(("localhost", 8080), Handler).serve_forever()
