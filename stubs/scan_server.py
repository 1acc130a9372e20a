#!/usr/bin/env python3
"""Stand-in for the code-scanning server that Jaldedor is a client of.

The real server is an outside program; this one keeps real state for the calls that
Services/XcalscanClient.cs makes: logins with tokens, projects, scan tasks, uploaded files (stored
in --data), job starts and the configs used before. The scanning engine itself is not rebuilt: a
started job checks its inputs and ends Completed, or Failed when they are wrong.
Binds to 127.0.0.1 only. Plain Python 3 standard library.

    python3 stubs/scan_server.py --port 8080 --user admin --password secret --data /tmp/scan-data
"""
import argparse
import datetime
import email.parser
import email.policy
import json
import os
import re
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

# scan task status -> the client's TaskState
STATES = {"pending": "Preparing", "queued": "Queued", "processing": "Scanning",
          "completed": "Completed", "failed": "Failed"}


class State:
    def __init__(self, user, password, data, max_upload):
        self.user, self.password, self.data, self.max_upload = user, password, data, max_upload
        self.lock = threading.Lock()
        self.tokens = set()
        self.projects = {}   # uuid -> project
        self.tasks = {}      # scan task id -> task
        self.files = {}      # file id -> path on disk
        self.recent = {}     # name -> scan config JSON
        os.makedirs(os.path.join(data, "files"), exist_ok=True)

    def task_item(self, project):
        tasks = [t for t in self.tasks.values() if t["projectUuid"] == project["uuid"]]
        latest = max(tasks, key=lambda t: t["startTime"]) if tasks else None
        return {"projectUuid": project["uuid"], "projectId": project["projectId"],
                "projectName": project["projectName"],
                "startTime": latest["startTime"] if latest else None,
                "state": STATES[latest["status"]] if latest else "NeverScan"}


class Handler(BaseHTTPRequestHandler):
    state = None

    def send(self, code, body=None):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        # the connection ends with each answer; said outright so that clients do not reuse it
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def error(self, code, message):
        self.send(code, {"message": message})

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def json_body(self):
        try:
            value = json.loads(self.body() or b"{}")
            return value if isinstance(value, dict) else None
        except ValueError:
            return None

    def authorized(self):
        auth = self.headers.get("Authorization", "")
        return auth.startswith("Bearer ") and auth[7:] in self.state.tokens

    def route(self, method):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        parts = [p for p in url.path.split("/") if p]
        if parts[:1] != ["api"]:
            return self.error(404, "not found")
        parts = parts[1:]
        if method == "GET" and parts == ["ping"]:
            return self.send(200, {"status": "ok"})
        if method == "POST" and parts == ["login"]:
            return self.login()
        if not self.authorized():
            return self.error(401, "not logged in")
        with self.state.lock:
            if method == "GET" and parts == ["projects"]:
                return self.list_projects(query.get("sort", ""))
            if method == "POST" and parts == ["projects"]:
                return self.create_project()
            if method == "DELETE" and len(parts) == 2 and parts[0] == "projects":
                return self.delete_project(parts[1])
            if method == "POST" and len(parts) == 3 and parts[0] == "projects" and parts[2] == "scan-tasks":
                return self.add_scan_task(parts[1])
            if method == "POST" and parts == ["files"]:
                return self.upload()
            if method == "POST" and len(parts) == 3 and parts[0] == "scan-tasks" and parts[2] == "start":
                return self.start(parts[1])
            if method == "GET" and parts == ["configs", "recent"]:
                return self.send(200, self.state.recent)
        return self.error(404, "not found")

    def login(self):
        body = self.json_body() or {}
        if body.get("username") != self.state.user or body.get("password") != self.state.password:
            return self.error(401, "wrong user name or password")
        token = uuid.uuid4().hex
        self.state.tokens.add(token)
        self.send(200, {"token": token})

    def list_projects(self, sort):
        field, _, direction = sort.partition(",")
        items = [self.state.task_item(p) for p in self.state.projects.values()]
        if field:
            if field not in ("startTime", "projectName", "projectId"):
                return self.error(400, "cannot sort by %s" % field)
            items.sort(key=lambda i: i[field] or "", reverse=direction.upper() == "DESC")
        self.send(200, items)

    def create_project(self):
        body = self.json_body()
        if not body or not body.get("projectId") or not body.get("projectName"):
            return self.error(400, "projectId and projectName are required")
        for project in self.state.projects.values():
            if project["projectId"] == body["projectId"]:
                project["projectName"] = body["projectName"]
                return self.send(200, {"id": project["uuid"]})
        project = {"uuid": str(uuid.uuid4()), "projectId": body["projectId"], "projectName": body["projectName"]}
        self.state.projects[project["uuid"]] = project
        self.send(200, {"id": project["uuid"]})

    def delete_project(self, project_uuid):
        if self.state.projects.pop(project_uuid, None) is None:
            return self.error(404, "no such project")
        for task_id in [k for k, t in self.state.tasks.items() if t["projectUuid"] == project_uuid]:
            del self.state.tasks[task_id]
        self.send(204)

    def add_scan_task(self, project_uuid):
        body = self.json_body() or {}
        if project_uuid not in self.state.projects:
            return self.error(404, "no such project")
        if body.get("status") not in STATES:
            return self.error(400, "unknown status %r" % body.get("status"))
        task = {"id": str(uuid.uuid4()), "projectUuid": project_uuid, "status": body["status"],
                "startTime": datetime.datetime.now().isoformat(timespec="milliseconds")}
        self.state.tasks[task["id"]] = task
        self.send(200, {"id": task["id"]})

    def upload(self):
        data = self.body()
        if self.state.max_upload is not None and len(data) > self.state.max_upload:
            return self.error(413, "upload larger than %d bytes" % self.state.max_upload)
        head = b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n"
        message = email.parser.BytesParser(policy=email.policy.default).parsebytes(head + data)
        parts = [p for p in message.iter_parts() if p.get_filename()] if message.is_multipart() else []
        if len(parts) != 1:
            return self.error(400, "expected one file")
        file_id = str(uuid.uuid4())
        name = os.path.basename(parts[0].get_filename())
        folder = os.path.join(self.state.data, "files", file_id)
        os.makedirs(folder)
        path = os.path.join(folder, name)
        with open(path, "wb") as f:
            f.write(parts[0].get_payload(decode=True))
        self.state.files[file_id] = path
        self.send(200, {"id": file_id})

    def start(self, task_id):
        task = self.state.tasks.get(task_id)
        body = self.json_body()
        if task is None or body is None:
            return self.error(404 if task is None else 400, "no such scan task" if task is None else "bad request")
        files = body.get("files") or {}
        task["status"] = "completed" if self.inputs_ok(files) else "failed"
        project = self.state.projects[task["projectUuid"]]
        self.state.recent[project["projectName"]] = json.dumps(body.get("scanConfig") or {})
        self.send(200, {"status": task["status"]})

    def inputs_ok(self, files):
        if not files or any(i not in self.state.files for i in files.values()):
            return False
        if "fileinfo.json" not in files or "preprocess.tar.gz" not in files:
            return False
        try:
            with open(self.state.files[files["fileinfo.json"]], encoding="utf-8") as f:
                info = json.load(f)
        except ValueError:
            return False
        if not isinstance(info, dict):
            return False
        source_id = info.get("sourceCodeFileId", "")
        return not source_id or source_id in self.state.files

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_DELETE(self):
        self.route("DELETE")


def main(argv=None):
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--user", default="admin")
    parser.add_argument("--password", required=True)
    parser.add_argument("--data", required=True, help="folder for uploaded files")
    parser.add_argument("--max-upload", type=int, default=None, help="refuse uploads larger than this many bytes")
    args = parser.parse_args(argv)
    Handler.state = State(args.user, args.password, args.data, args.max_upload)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("scan server on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
