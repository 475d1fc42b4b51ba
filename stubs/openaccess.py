#!/usr/bin/env python3
"""Stand-in for OnGuard's OpenAccess REST API: sign-in of one operator account and incoming-event alarms.

POST .../authentication answers a session token for the account it is started with, an error otherwise;
POST .../execute_method with a known Session-Token takes Lnl_IncomingEvent.SendIncomingEvent, appends it
as a JSON line to the alarm file and prints it; an unknown session gets 401. Sessions live in memory."""
import argparse, json, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class OpenAccess(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def refuse(self, status, code, message):
        self.answer(status, {'error': {'code': code, 'message': message}})

    def do_POST(self):
        settings = self.server.settings
        body = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))) or b'{}')
        method = self.path.split('?')[0].rstrip('/').rsplit('/', 1)[-1]
        if method == 'authentication':
            if [body.get(k) for k in ('user_name', 'password', 'directory_id')] != [settings.user, settings.password, settings.directory]:
                return self.refuse(401, 'openaccess.general.invalidcredentials', 'Invalid user name or password.')
            token = str(uuid.uuid4())
            self.server.sessions.add(token)
            return self.answer(200, {'session_token': token})
        if method != 'execute_method':
            return self.refuse(404, 'openaccess.general.notfound', 'No such call.')
        if self.headers.get('Session-Token') not in self.server.sessions:
            return self.refuse(401, 'openaccess.general.invalidsession', 'The session is not valid.')
        if (body.get('type_name'), body.get('method_name')) != ('Lnl_IncomingEvent', 'SendIncomingEvent'):
            return self.refuse(400, 'openaccess.general.invalidmethod', 'Unknown type or method.')
        line = json.dumps(body.get('property_value_map', {}))
        with open(settings.alarms, 'a') as f:
            f.write(line + '\n')
        print('alarm:', line, flush=True)
        self.answer(200, {'property_value_map': {}})


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument('--port', type=int, default=8080)
    parser.add_argument('--user', required=True)
    parser.add_argument('--password', required=True)
    parser.add_argument('--directory', required=True)
    parser.add_argument('--alarms', required=True, help='the file that each accepted alarm is appended to')
    settings = parser.parse_args()
    server = ThreadingHTTPServer(('127.0.0.1', settings.port), OpenAccess)
    server.settings, server.sessions = settings, set()
    print('OpenAccess stand-in on http://127.0.0.1:%d/' % settings.port, flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
