#!/usr/bin/env python3
"""Stand-in for the K2 server and the UP On-Line API, the maker's own servers that can't be had
here. Loopback only; serves on the host and port of K2_Server.url, and UP_OnLine.url must share
them. Usage: k2server.py TOKEN K2_SETTINGS_FILE UP_ONLINE_SETTINGS_FILE
  POST {K2_Server.url}api/token {"user":..,"password":..}: 200 and TOKEN as a JSON string when
    they match K2_Server of the K2 settings, else 401.
  POST {UP_OnLine.url}api/Notifies/maintenance "<company>": 200 for a company listed in
    UP_OnLine.companies of the UP On-Line settings, else 404.
Each request answered is printed."""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit

token = sys.argv[1]
k2 = json.load(open(sys.argv[2], encoding='utf-8-sig'))['K2_Server']
up = json.load(open(sys.argv[3], encoding='utf-8-sig'))['UP_OnLine']
companies = [item['company'] for item in up.get('companies') or []]


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        try:
            value = json.loads(body)
        except ValueError:
            value = None
        answer = None
        if self.path == urlsplit(k2['url']).path + 'api/token':
            granted = isinstance(value, dict) and value.get('user') == k2['user'] and value.get('password') == k2['password']
            status, answer = (200, token) if granted else (401, None)
        elif self.path == urlsplit(up['url']).path + 'api/Notifies/maintenance':
            status = 200 if isinstance(value, str) and value in companies else 404
        else:
            status = 404
        print(self.path, body.decode('utf-8', 'replace') if 'token' not in self.path else '', status, flush=True)
        data = json.dumps(answer).encode() if answer is not None else b''
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


address = urlsplit(k2['url'])
HTTPServer(('127.0.0.1', address.port), Handler).serve_forever()
