#!/usr/bin/env python3
"""Stand-in for SQL Server, which does not run here: a small TDS 7.4 server on 127.0.0.1.

It answers pre-login (encryption not supported), LOGIN7 with LOGINACK, and runs each SQL batch
and each sp_executesql RPC, with its @-named parameters, on a SQLite database file. Rows go back
under the column types that the schema declares (datetime, int, otherwise nvarchar); SQL that
fails gets an error token. Only what card2's calls need.

  python3 stubs/tds_server.py --db FILE [--port 1433] [SQL_FILE ...]

The SQL files (the schema, then any data) are run on the database before it listens.
"""
import argparse
import datetime
import socketserver
import sqlite3
import struct
import sys

REPLY, SQL_BATCH, RPC, ATTENTION, LOGIN7, PRELOGIN = 0x04, 0x01, 0x03, 0x06, 0x10, 0x12
PACKET_SIZE = 4096
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General_CI_AS
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
EPOCH = datetime.datetime(1900, 1, 1)


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def us_varchar(text):
    return struct.pack('<H', len(text)) + text.encode('utf-16-le')


def token(kind, data):
    return bytes([kind]) + struct.pack('<H', len(data)) + data


def done(kind, status, count, command=0):
    """A DONE, DONEPROC or DONEINPROC token; command 0xC1 (SELECT) counts rows, not changes."""
    return bytes([kind]) + struct.pack('<HHQ', status, command, count)


def error(message):
    data = struct.pack('<iBB', 50000, 1, 16) + us_varchar(message) + b_varchar('tds_server') + b_varchar('') + struct.pack('<i', 1)
    return token(0xAA, data)


def column_kind(declared):
    declared = (declared or '').lower()
    if 'date' in declared:
        return 'datetime'
    if 'int' in declared:
        return 'int'
    return 'nvarchar'


def column_metadata(columns):
    data = struct.pack('<H', len(columns))
    for name, kind in columns:
        data += struct.pack('<IH', 0, 0x0001)
        if kind == 'datetime':
            data += bytes([0x6F, 8])
        elif kind == 'int':
            data += bytes([0x26, 8])
        else:
            data += bytes([0xE7]) + struct.pack('<H', 8000) + COLLATION
        data += b_varchar(name)
    return b'\x81' + data


def row(columns, values):
    data = b'\xD1'
    for (name, kind), value in zip(columns, values):
        if kind == 'datetime':
            if value is None:
                data += b'\x00'
            else:
                moment = datetime.datetime.fromisoformat(str(value))
                since = moment - EPOCH
                ticks = round((since.seconds + since.microseconds / 1e6) * 300)
                data += b'\x08' + struct.pack('<iI', since.days, ticks)
        elif kind == 'int':
            data += b'\x00' if value is None else b'\x08' + struct.pack('<q', int(value))
        elif value is None:
            data += b'\xFF\xFF'
        else:
            text = str(value).encode('utf-16-le')
            data += struct.pack('<H', len(text)) + text
    return data


def read_value(data, pos, kind):
    """Reads one RPC parameter value of the given TDS type; returns (value, next position)."""
    if kind in (0xE7, 0xEF, 0xA7, 0xAF):
        unicode = kind in (0xE7, 0xEF)
        max_length, = struct.unpack_from('<H', data, pos)
        pos += 2 + 5
        if max_length == 0xFFFF:
            total, = struct.unpack_from('<Q', data, pos)
            pos += 8
            if total == 0xFFFFFFFFFFFFFFFF:
                return None, pos
            raw = b''
            while True:
                chunk, = struct.unpack_from('<I', data, pos)
                pos += 4
                if chunk == 0:
                    break
                raw += data[pos:pos + chunk]
                pos += chunk
        else:
            length, = struct.unpack_from('<H', data, pos)
            pos += 2
            if length == 0xFFFF:
                return None, pos
            raw = data[pos:pos + length]
            pos += length
        return raw.decode('utf-16-le' if unicode else 'cp1252'), pos
    if kind == 0x26:
        length = data[pos + 1]
        pos += 2
        value = int.from_bytes(data[pos:pos + length], 'little', signed=True) if length else None
        return value, pos + length
    raise ValueError('parameter type 0x%02X is not supported' % kind)


def skip_headers(data):
    return data[struct.unpack_from('<I', data, 0)[0]:]


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        self.db = sqlite3.connect(self.server.database)
        while True:
            kind, data = self.read_message()
            if kind is None:
                return
            if kind == PRELOGIN:
                self.send(self.prelogin())
            elif kind == LOGIN7:
                self.send(self.login())
            elif kind == SQL_BATCH:
                self.send(self.run(skip_headers(data).decode('utf-16-le'), {}, 0xFD))
            elif kind == RPC:
                self.send(self.rpc(skip_headers(data)))
            elif kind == ATTENTION:
                self.send(done(0xFD, DONE_ATTN, 0))

    def read_message(self):
        message = b''
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return None, None
            kind, status, length = struct.unpack('>BBH', header[:4])
            message += self.rfile.read(length - 8)
            if status & 0x01:
                return kind, message

    def send(self, payload):
        step = PACKET_SIZE - 8
        chunks = [payload[i:i + step] for i in range(0, len(payload), step)] or [b'']
        for number, chunk in enumerate(chunks, 1):
            status = 0x01 if number == len(chunks) else 0x00
            self.wfile.write(struct.pack('>BBHHBB', REPLY, status, len(chunk) + 8, 0, number % 256, 0) + chunk)

    def prelogin(self):
        options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b'\x02'), (0x02, b'\x00'), (0x04, b'\x00')]
        head, body = b'', b''
        start = 5 * len(options) + 1
        for option, value in options:
            head += struct.pack('>BHH', option, start + len(body), len(value))
            body += value
        return head + b'\xFF' + body

    def login(self):
        ack = b'\x01' + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar('tds_server') + bytes([15, 0, 0x07, 0xD0])
        packet_size = str(PACKET_SIZE)
        return (token(0xE3, b'\x04' + b_varchar(packet_size) + b_varchar(packet_size))
                + token(0xE3, b'\x07' + bytes([len(COLLATION)]) + COLLATION + b'\x00')
                + token(0xAD, ack) + done(0xFD, 0, 0))

    def rpc(self, data):
        pos = 0
        name_length, = struct.unpack_from('<H', data, pos)
        pos += 2
        if name_length == 0xFFFF:
            procedure = {10: 'sp_executesql'}.get(struct.unpack_from('<H', data, pos)[0])
            pos += 2
        else:
            procedure = data[pos:pos + 2 * name_length].decode('utf-16-le')
            pos += 2 * name_length
        pos += 2
        parameters = []
        try:
            while pos < len(data):
                length = data[pos]
                name = data[pos + 1:pos + 1 + 2 * length].decode('utf-16-le')
                pos += 1 + 2 * length + 1
                value, pos = read_value(data, pos + 1, data[pos])
                parameters.append((name, value))
        except ValueError as failure:
            return error(str(failure)) + done(0xFE, DONE_ERROR, 0)
        if procedure != 'sp_executesql' or not parameters:
            return error('procedure %s is not supported' % procedure) + done(0xFE, DONE_ERROR, 0)
        arguments = {name.lstrip('@'): value for name, value in parameters[2:]}
        return self.run(parameters[0][1], arguments, 0xFF) + b'\x79' + struct.pack('<i', 0) + done(0xFE, 0, 0)

    def run(self, sql, arguments, done_kind):
        """Runs one statement; rows come back under the types that the tables declare."""
        try:
            cursor = self.db.execute(sql, arguments)
            rows = cursor.fetchall()
            self.db.commit()
        except (sqlite3.Error, ValueError) as failure:
            return error(str(failure)) + done(done_kind, DONE_ERROR, 0)
        if cursor.description is None:
            return done(done_kind, DONE_COUNT, max(cursor.rowcount, 0))
        declared = {}
        for (table,) in self.db.execute("select name from sqlite_master where type = 'table'"):
            for column in self.db.execute('pragma table_info("%s")' % table):
                declared[column[1].lower()] = column[2]
        columns = [(d[0], column_kind(declared.get(d[0].lower()))) for d in cursor.description]
        return column_metadata(columns) + b''.join(row(columns, r) for r in rows) + done(done_kind, DONE_COUNT, len(rows), 0xC1)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description='TDS stand-in for SQL Server on a SQLite file')
    parser.add_argument('--db', required=True)
    parser.add_argument('--port', type=int, default=1433)
    parser.add_argument('sql_files', nargs='*')
    options = parser.parse_args()
    with sqlite3.connect(options.db) as db:
        for path in options.sql_files:
            with open(path, encoding='utf-8') as sql:
                db.executescript(sql.read())
    server = Server(('127.0.0.1', options.port), Handler)
    server.database = options.db
    print('listening on 127.0.0.1:%d' % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    sys.exit(main())
