#!/usr/bin/env python3
"""Stand-in for Microsoft's Entra ID sign-in service and Microsoft Graph, so that SyncAD's
EntraIDManager can run on a machine that reaches neither. It is not Microsoft's service: it only
answers the calls SyncAD makes, from the directory in data.json beside it.

    python3 server.py PORT CERT.pem KEY.pem [DATA.json]

serves HTTPS on 127.0.0.1:PORT. Point syncad.config at it with
ENTRAID_AUTHORITY_HOST = https://localhost:PORT/ and ENTRAID_GRAPH_URL = https://localhost:PORT/v1.0
"""
import json
import os
import re
import ssl
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

PORT, CERT, KEY = int(sys.argv[1]), sys.argv[2], sys.argv[3]
DATA_FILE = sys.argv[4] if len(sys.argv) > 4 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json")
with open(DATA_FILE) as f:
    DATA = json.load(f)
USERS = {u["id"]: u for u in DATA["users"]}
GROUPS = {g["id"]: g for g in DATA["groups"]}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        payload = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def do_POST(self):
        match = re.fullmatch(r"/([^/]+)/oauth2/v2\.0/token", urlsplit(self.path).path)
        length = int(self.headers.get("Content-Length", 0))
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode()).items()}
        if not match:
            return self.answer(404, {"error": "not_found"})
        if form.get("grant_type") != "client_credentials":
            return self.answer(400, {"error": "unsupported_grant_type", "error_description": "Only client_credentials."})
        tenant = DATA["tenants"].get(match.group(1))
        if tenant is None or tenant["clientId"] != form.get("client_id") or tenant["clientSecret"] != form.get("client_secret"):
            return self.answer(401, {"error": "invalid_client", "error_description": "Invalid client or secret for this tenant.", "error_codes": [7000215]})
        self.answer(200, {"token_type": "Bearer", "expires_in": 3599, "ext_expires_in": 3599, "access_token": uuid.uuid4().hex})

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/v1.0/groups":
            literal = re.fullmatch(r"displayName eq '((?:[^']|'')*)'", query.get("$filter", ""))
            name = literal.group(1).replace("''", "'") if literal else None
            found = [{"id": g["id"]} for g in DATA["groups"] if g["displayName"] == name]
            return self.answer(200, {"@odata.context": "groups(id)", "value": found})
        match = re.fullmatch(r"/v1\.0/groups/([^/]+)/members", url.path)
        if not match:
            return self.answer(404, {"error": {"code": "BadRequest", "message": "Unsupported request " + url.path}})
        group = GROUPS.get(match.group(1))
        if group is None:
            return self.answer(404, {"error": {"code": "Request_ResourceNotFound",
                                               "message": "Resource '%s' does not exist." % match.group(1)}})
        selected = [p for p in query.get("$select", "").split(",") if p]
        size = min(int(query.get("$top", 100)), DATA["pageSize"])
        skip = int(query.get("$skiptoken", 0))
        page = [self.member(m, selected) for m in group["members"][skip:skip + size]]
        body = {"@odata.context": "directoryObjects", "value": page}
        if skip + size < len(group["members"]):
            next_query = dict(query, **{"$skiptoken": skip + size})
            body["@odata.nextLink"] = "https://localhost:%d%s?%s" % (PORT, url.path, urlencode(next_query))
        self.answer(200, body)

    @staticmethod
    def member(member_id, selected):
        if member_id in USERS:
            user = USERS[member_id]
            typed = {"@odata.type": "#microsoft.graph.user", "id": member_id}
            typed.update({p: user.get(p) for p in selected})
            return typed
        return {"@odata.type": "#microsoft.graph.group", "id": member_id, "displayName": GROUPS[member_id]["displayName"]}


server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
