#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, for running RightPairs without one.

A small TDS 7.4 server on 127.0.0.1 that the program's own System.Data.SqlClient talks to:
PRELOGIN (answered without encryption), LOGIN7, SQL batches and RPC sp_executesql with
parameters. Each catalog named at login is one SQLite file in the data folder; a new one gets
the project's schema. Only the T-SQL forms the project uses are rewritten for SQLite.

Usage: sqlserver.py PORT DATA_DIR SCHEMA_FILE
"""
import datetime
import os
import re
import socketserver
import sqlite3
import struct
import sys
import threading

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
BASE = datetime.datetime(1900, 1, 1)

databases = {}
databases_lock = threading.Lock()
column_types = {}


def translate(sql):
    """Rewrites the T-SQL forms the project uses into SQLite's."""
    m = re.match(r'(?is)^\s*select\s+top\s+(\d+)\s+(.*)$', sql)
    if m:
        sql = 'select ' + m.group(2) + ' limit ' + m.group(1)
    sql = re.sub(r'(?i)dateadd\(\s*minute\s*,\s*(-?\d+)\s*,\s*getdate\(\)\s*\)',
                 lambda m: "datetime('now','localtime','%s minutes')" % m.group(1), sql)
    sql = re.sub(r'(?i)getdate\(\)', "datetime('now','localtime')", sql)
    sql = re.sub(r'(?i)\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)\s+primary\s+key',
                 'integer primary key autoincrement', sql)
    return re.sub(r"'(\d{1,2})/(\d{1,2})/(\d{4})(?: (\d{1,2}):(\d{2})(?::(\d{2}))?(?: ?([AP]M))?)?'",
                  mdy_literal, sql)


def mdy_literal(m):
    hour = int(m.group(4) or 0)
    if m.group(7) == 'PM' and hour < 12:
        hour += 12
    elif m.group(7) == 'AM' and hour == 12:
        hour = 0
    d = datetime.datetime(int(m.group(3)), int(m.group(1)), int(m.group(2)), hour,
                          int(m.group(5) or 0), int(m.group(6) or 0))
    return "'" + d.strftime('%Y-%m-%d %H:%M:%S') + "'"


def load_schema(path):
    """Reads the schema and notes each column's declared SQL Server type by column name."""
    text = open(path, encoding='utf-8').read()
    for body in re.findall(r'(?is)create\s+table\s+\w+\s*\((.*?)\);', text):
        for line in body.split('\n'):
            m = re.match(r'\s*(\w+)\s+(int|bit|float|datetime|n?varchar|n?char)\b', line, re.I)
            if m and m.group(1).lower() != 'constraint':
                column_types[m.group(1).lower()] = m.group(2).lower()
    return text


def open_database(name):
    with databases_lock:
        if name not in databases:
            path = os.path.join(data_dir, re.sub(r'\W', '_', name) + '.db')
            is_new = not os.path.exists(path)
            conn = sqlite3.connect(path, check_same_thread=False, isolation_level=None)
            if is_new:
                conn.executescript(translate(schema))
            databases[name] = (conn, threading.Lock())
        return databases[name]


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')


def us_varchar(s):
    return struct.pack('<H', len(s)) + s.encode('utf-16-le')


def done(token, status, curcmd, count):
    return struct.pack('<BHHQ', token, status, curcmd, count)


def error_token(number, message):
    body = struct.pack('<iBB', number, 1, 16) + us_varchar(message) + b_varchar('sqlstub') + b_varchar('')
    body += struct.pack('<i', 1)
    return struct.pack('<BH', 0xAA, len(body)) + body


def column_type(name, values):
    declared = column_types.get(name.lower())
    if declared:
        return 'nvarchar' if 'char' in declared else declared
    for v in values:
        if isinstance(v, int):
            return 'int' if -2 ** 31 <= v < 2 ** 31 else 'bigint'
        if isinstance(v, float):
            return 'float'
        if v is not None:
            return 'nvarchar'
    return 'nvarchar'


TYPE_INFO = {'int': b'\x26\x04', 'bigint': b'\x26\x08', 'bit': b'\x68\x01', 'float': b'\x6D\x08',
             'datetime': b'\x6F\x08', 'nvarchar': b'\xE7\x40\x1F' + COLLATION}


def encode_value(kind, v):
    if kind == 'nvarchar':
        if v is None:
            return b'\xFF\xFF'
        data = str(v).encode('utf-16-le')
        return struct.pack('<H', len(data)) + data
    if v is None:
        return b'\x00'
    if kind == 'int':
        return b'\x04' + struct.pack('<i', int(v))
    if kind == 'bigint':
        return b'\x08' + struct.pack('<q', int(v))
    if kind == 'bit':
        return b'\x01' + bytes([1 if v else 0])
    if kind == 'float':
        return b'\x08' + struct.pack('<d', float(v))
    d = datetime.datetime.fromisoformat(str(v))
    seconds = d.hour * 3600 + d.minute * 60 + d.second + d.microsecond / 1e6
    return b'\x08' + struct.pack('<iI', (d.date() - BASE.date()).days, round(seconds * 300))


def result_set(cursor):
    rows = cursor.fetchall()
    names = [c[0] for c in cursor.description]
    kinds = [column_type(n, [r[i] for r in rows]) for i, n in enumerate(names)]
    out = bytearray(struct.pack('<BH', 0x81, len(names)))
    for name, kind in zip(names, kinds):
        out += struct.pack('<IH', 0, 1) + TYPE_INFO[kind] + b_varchar(name)
    for row in rows:
        out += b'\xD1' + b''.join(encode_value(k, v) for k, v in zip(kinds, row))
    return bytes(out), len(rows)


def execute(database, sql, params, in_proc):
    """Runs one statement and returns its TDS tokens, ending in DONE or DONEINPROC."""
    token = 0xFF if in_proc else 0xFD
    conn, lock = database
    try:
        with lock:
            cursor = conn.execute(translate(sql), params)
            if cursor.description is not None:
                tokens, count = result_set(cursor)
                return tokens + done(token, 0x10, 0xC1, count)
            return done(token, 0x10, 0xC3, max(cursor.rowcount, 0))
    except sqlite3.IntegrityError as e:
        return error_token(2627, 'Violation of UNIQUE KEY constraint: ' + str(e)) + done(token, 0x02, 0, 0)
    except Exception as e:
        return error_token(102, str(e)) + done(token, 0x02, 0, 0)


class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def plp(self):
        if self.unpack('<Q') == 0xFFFFFFFFFFFFFFFF:
            return None
        chunks = []
        while True:
            n = self.unpack('<I')
            if n == 0:
                return b''.join(chunks)
            chunks.append(self.take(n))


def read_param(r):
    """Reads one RPC parameter: its name and its value as a Python value."""
    name = r.take(r.unpack('<B') * 2).decode('utf-16-le')
    r.take(1)  # status flags
    t = r.unpack('<B')
    fixed = {0x1F: 0, 0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x3B: 4, 0x3D: 8, 0x3E: 8, 0x7F: 8}
    if t in fixed:
        raw = r.take(fixed[t])
    elif t in (0x26, 0x68, 0x6D, 0x6F, 0x24, 0x6E):
        r.take(1)
        raw = r.take(r.unpack('<B'))
    elif t in (0x6A, 0x6C):
        r.take(2)
        scale = r.unpack('<B')
        raw = r.take(r.unpack('<B'))
        if not raw:
            return name, None
        value = int.from_bytes(raw[1:], 'little') / 10 ** scale
        return name, value if raw[0] else -value
    elif t in (0xA7, 0xAF, 0xE7, 0xEF, 0xA5, 0xAD):
        maxlen = r.unpack('<H')
        if t in (0xA7, 0xAF, 0xE7, 0xEF):
            r.take(5)
        if maxlen == 0xFFFF:
            raw = r.plp()
        else:
            n = r.unpack('<H')
            raw = None if n == 0xFFFF else r.take(n)
    elif t in (0x63, 0x23, 0x22):
        r.take(4)
        if t != 0x22:
            r.take(5)
        n = r.unpack('<I')
        raw = None if n == 0xFFFFFFFF else r.take(n)
    else:
        raise ValueError('parameter type 0x%02X is not supported' % t)
    if raw is None or (len(raw) == 0 and t not in (0xA7, 0xAF, 0xE7, 0xEF, 0x63, 0x23)):
        return name, None
    if t in (0xE7, 0xEF, 0x63):
        return name, raw.decode('utf-16-le')
    if t in (0xA7, 0xAF, 0x23):
        return name, raw.decode('cp1252')
    if t in (0x3B, 0x3E) or (t == 0x6D and len(raw) in (4, 8)):
        return name, struct.unpack('<f' if len(raw) == 4 else '<d', raw)[0]
    if t in (0x3D, 0x6F):
        days, ticks = struct.unpack('<iI', raw)
        d = BASE + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
        return name, d.strftime('%Y-%m-%d %H:%M:%S')
    return name, int.from_bytes(raw, 'little', signed=True)


class Handler(socketserver.BaseRequestHandler):
    packet_size = 4096

    def read_message(self):
        data, msg_type = b'', None
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, None
            msg_type, status, length = struct.unpack('>BBH', header[:4])
            data += self.recv_exact(length - 8)
            if status & 1:
                return msg_type, data

    def recv_exact(self, n):
        buf = b''
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return None
            buf += chunk
        return buf

    def send(self, msg_type, payload):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
        for i, chunk in enumerate(chunks):
            last = i == len(chunks) - 1
            self.request.sendall(struct.pack('>BBHHBB', msg_type, 1 if last else 0, len(chunk) + 8, 0, i + 1, 0) + chunk)

    def prelogin(self):
        options = [(0x00, b'\x0F\x00\x07\xD0\x00\x00'), (0x01, b'\x02'), (0x02, b'\x00'), (0x04, b'\x00')]
        head, body, offset = b'', b'', len(options) * 5 + 1
        for token, value in options:
            head += struct.pack('>BHH', token, offset + len(body), len(value))
            body += value
        self.send(0x04, head + b'\xFF' + body)

    def login(self, data):
        self.packet_size = min(max(struct.unpack('<I', data[8:12])[0], 512), 32767)
        offset, length = struct.unpack('<HH', data[68:72])
        catalog = data[offset:offset + length * 2].decode('utf-16-le') or 'master'
        self.database = open_database(catalog)

        def envchange(kind, new, old):
            body = bytes([kind]) + new + old
            return struct.pack('<BH', 0xE3, len(body)) + body
        ack = b'\x01' + bytes([0x74, 0, 0, 4]) + b_varchar('Microsoft SQL Server') + bytes([15, 0, 7, 0xD0])
        tokens = envchange(1, b_varchar(catalog), b_varchar('master'))
        tokens += envchange(7, bytes([5]) + COLLATION, b'\x00')
        tokens += envchange(4, b_varchar(str(self.packet_size)), b_varchar('4096'))
        tokens += struct.pack('<BH', 0xAD, len(ack)) + ack + done(0xFD, 0, 0, 0)
        self.send(0x04, tokens)

    def rpc(self, data):
        r = Reader(data, struct.unpack('<I', data[:4])[0])
        if r.unpack('<H') == 0xFFFF:
            proc = r.unpack('<H')
        else:
            r.pos -= 2
            proc = r.take(r.unpack('<H') * 2).decode('utf-16-le').lower()
        r.take(2)  # option flags
        params = []
        while r.pos < len(data):
            params.append(read_param(r))
        if proc not in (10, 'sp_executesql'):
            return error_token(2812, 'Only sp_executesql is supported.') + done(0xFE, 0x02, 0, 0)
        values = {n.lstrip('@'): v for n, v in params[2:]}
        tokens = execute(self.database, params[0][1], values, True)
        return tokens + struct.pack('<Bi', 0x79, 0) + done(0xFE, 0, 0xE0, 0)

    def handle(self):
        while True:
            msg_type, data = self.read_message()
            if msg_type is None:
                return
            if msg_type == 0x12:
                self.prelogin()
            elif msg_type == 0x10:
                self.login(data)
            elif msg_type == 0x01:
                sql = data[struct.unpack('<I', data[:4])[0]:].decode('utf-16-le')
                self.send(0x04, execute(self.database, sql, {}, False))
            elif msg_type == 0x03:
                self.send(0x04, self.rpc(data))
            elif msg_type == 0x06:
                self.send(0x04, done(0xFD, 0x20, 0, 0))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == '__main__':
    port, data_dir, schema_path = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    os.makedirs(data_dir, exist_ok=True)
    schema = load_schema(schema_path)
    with Server(('127.0.0.1', port), Handler) as server:
        print('SQL Server stand-in on 127.0.0.1:%d, data in %s' % (port, data_dir), flush=True)
        server.serve_forever()
