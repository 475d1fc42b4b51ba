#!/usr/bin/env python3
"""Stand-in for the SQL Server that holds the BELMELIO database: a TDS 7.4 server over a sqlite3 file.

It answers PRELOGIN with encryption NOT_SUP, so the client logs in in clear text; checks the LOGIN7 user
and password against its own (a wrong one gets error 18456); runs each SQL batch on sqlite and answers
its rows as NVARCHAR columns, or the error. A new database file gets its tables from sql/BELMELIO.sql."""
import argparse, os, socketserver, sqlite3, struct

SCHEMA = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'sql', 'BELMELIO.sql')


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def us_varchar(text):
    return struct.pack('<H', len(text)) + text.encode('utf-16-le')


def token(kind, body):
    return struct.pack('<BH', kind, len(body)) + body


def done(status=0, count=0):
    return struct.pack('<BHHQ', 0xFD, status, 0xC1, count)


def error(number, message, severity=16):
    body = struct.pack('<iBB', number, 1, severity) + us_varchar(message) + b_varchar('BELMELIO') + b_varchar('')
    return token(0xAA, body + struct.pack('<i', 1)) + done(0x02)


def prelogin_answer():
    # VERSION, ENCRYPTION = NOT_SUP, INSTOPT, THREADID, MARS
    options = [bytes([15, 0, 0x07, 0xD0, 0, 0]), b'\x02', b'\x00', b'\x00' * 4, b'\x00']
    head, data, at = b'', b'', 5 * len(options) + 1
    for number, value in enumerate(options):
        head += struct.pack('>BHH', number, at + len(data), len(value))
        data += value
    return head + b'\xff' + data


def login_field(data, at):
    offset, chars = struct.unpack_from('<HH', data, at)
    return data[offset:offset + 2 * chars]


def unscramble(password):
    return bytes((((b ^ 0xA5) & 0x0F) << 4) | ((b ^ 0xA5) >> 4) for b in password)


def result(cursor, rows):
    names = [column[0] for column in cursor.description]
    out = struct.pack('<BH', 0x81, len(names))
    for name in names:  # user type, nullable, NVARCHAR(4000), collation
        out += struct.pack('<IHBH', 0, 1, 0xE7, 8000) + bytes([0x09, 0x04, 0xD0, 0x00, 0x34]) + b_varchar(name)
    for row in rows:
        out += b'\xd1'
        for value in row:
            text = None if value is None else str(value).encode('utf-16-le')
            out += b'\xff\xff' if text is None else struct.pack('<H', len(text)) + text
    return out + done(0x10, len(rows))


class Session(socketserver.BaseRequestHandler):
    def receive(self):
        kind, data, last = None, b'', False
        while not last:
            head = self.read(8)
            kind, status, length = struct.unpack('>BBH', head[:4])
            data += self.read(length - 8)
            last = status & 1
        return kind, data

    def read(self, count):
        data = b''
        while len(data) < count:
            part = self.request.recv(count - len(data))
            if not part:
                raise EOFError
            data += part
        return data

    def send(self, payload):
        for at in range(0, len(payload), 4088):
            chunk = payload[at:at + 4088]
            last = 1 if at + 4088 >= len(payload) else 0
            self.request.sendall(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, 1, 0) + chunk)

    def handle(self):
        db = sqlite3.connect(self.server.settings.db)
        try:
            while True:
                kind, data = self.receive()
                if kind == 0x12:
                    self.send(prelogin_answer())
                elif kind == 0x10:
                    user = login_field(data, 40).decode('utf-16-le')
                    password = unscramble(login_field(data, 44)).decode('utf-16-le')
                    settings = self.server.settings
                    if (user, password) != (settings.user, settings.password):
                        print('login refused:', user, flush=True)
                        self.send(error(18456, "Login failed for user '%s'." % user, 14))
                        return
                    print('login:', user, flush=True)
                    ack = b'\x01' + bytes([0x74, 0, 0, 4]) + b_varchar('Microsoft SQL Server') + bytes([15, 0, 7, 0xD0])
                    self.send(token(0xAD, ack) + done())
                elif kind == 0x01:
                    sql = data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le')
                    print('batch:', sql, flush=True)
                    try:
                        cursor = db.execute(sql)
                        rows = cursor.fetchall()
                        db.commit()
                        self.send(result(cursor, rows) if cursor.description else done(0x10, max(cursor.rowcount, 0)))
                    except sqlite3.Error as e:
                        self.send(error(50000, str(e)))
        except (EOFError, ConnectionError):
            pass
        finally:
            db.close()


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument('--port', type=int, default=14330)
    parser.add_argument('--user', default='sa')
    parser.add_argument('--password', required=True)
    parser.add_argument('--db', required=True, help='the sqlite3 file that holds BELMELIO')
    settings = parser.parse_args()
    if not os.path.exists(settings.db):
        with sqlite3.connect(settings.db) as db, open(SCHEMA) as schema:
            db.executescript(schema.read())
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', settings.port), Session)
    server.daemon_threads = True
    server.settings = settings
    print('SQL Server stand-in on 127.0.0.1:%d, database %s' % (settings.port, settings.db), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
