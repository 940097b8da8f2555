#!/usr/bin/env python3
"""Stand-in for SQL Server, which can't be had here: a TDS 7.4 server on 127.0.0.1 over a SQLite file,
answering the login, stored procedure calls and SQL batches that System.Data.SqlClient and bcp.exe send,
and the client half that bcp.exe uses. Usage: tds.py PORT DBFILE (a new DBFILE is made from mexr.sql).
A procedure is a row of the table Procedures: its statements run in order with the call's parameters
bound by name, and each row they return is a message, as PRINT gives."""
import os, re, socket, socketserver, sqlite3, struct, sys

COLLATION = bytes.fromhex('0904d00034')
PRELOGIN = bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2])  # VERSION 15, ENCRYPTION not supported

def bvar(s): return bytes([len(s)]) + s.encode('utf-16-le')

def token(kind, body): return struct.pack('<BH', kind, len(body)) + body

def done(status=0, rows=None, kind=0xFD): return struct.pack('<BHHQ', kind, status | (rows is not None) * 0x10, 0, rows or 0)

def message(text, cls=0, kind=0xAB):  # INFO, or ERROR with class 16
	text = text.encode('utf-16-le')
	return token(kind, struct.pack('<iBBH', 50000 if cls else 0, 1, cls, len(text) // 2) + text + bvar('MEXR') + bvar('') + bytes(4))

def send(sock, kind, data):  # packets of at most 4096 bytes
	for i in range(0, len(data), 4088):
		part = data[i:i + 4088]
		sock.sendall(struct.pack('>BBHI', kind, i + 4088 >= len(data), len(part) + 8, 256) + part)

def receive(f):
	kind, status, data = 0, 0, b''
	while not status & 1:
		head = f.read(8)
		if len(head) < 8: raise EOFError
		kind, status, length = struct.unpack('>BBH', head[:4])
		data += f.read(length - 8)
	return kind, data

def rpc(db, data):
	pos = struct.unpack_from('<I', data)[0]  # past ALL_HEADERS
	n = struct.unpack_from('<H', data, pos)[0]
	name, pos, params = data[pos + 2:pos + 2 + 2 * n].decode('utf-16-le'), pos + 4 + 2 * n, {}
	while pos < len(data):  # name, status, then BITN or INTN: type, max length, length, value
		n = data[pos]
		key, kind, length = data[pos + 1:pos + 1 + 2 * n].decode('utf-16-le'), data[pos + 2 + 2 * n], data[pos + 4 + 2 * n]
		if kind not in (0x26, 0x68): raise ValueError('Unsupported parameter type 0x%02X' % kind)
		pos += 5 + 2 * n + length
		params[key[1:]] = int.from_bytes(data[pos - length:pos], 'little', signed=True) if length else None
	body = db.execute('SELECT Body FROM Procedures WHERE Name = ?', (name,)).fetchone()
	if not body: raise ValueError("Could not find stored procedure '%s'." % name)
	out = b''.join(message(str(row[0])) for sql in body[0].split(';') if sql.strip() for row in db.execute(sql, params))
	return out + done(kind=0xFE)

def batch(db, data):
	cur = db.execute(re.sub(r'\w+\.\.', '', data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le')))
	if not cur.description: return done(rows=max(cur.rowcount, 0))
	out = struct.pack('<BH', 0x81, len(cur.description))
	out += b''.join(struct.pack('<IHBH', 0, 1, 0xE7, 8000) + COLLATION + bvar(col[0]) for col in cur.description)
	rows = cur.fetchall()
	for row in rows:
		out += b'\xD1' + b''.join(b'\xFF\xFF' if v is None else struct.pack('<H', len(v)) + v
			for v in (None if v is None else str(v).encode('utf-16-le') for v in row))
	return out + done(rows=len(rows))

class Connection(socketserver.StreamRequestHandler):
	def handle(self):
		db = sqlite3.connect(DB, isolation_level=None)
		try:
			while True:
				kind, data = receive(self.rfile)
				if kind == 0x12: reply = PRELOGIN
				elif kind == 0x10:  # LOGIN7: the database asked for, then LOGINACK for TDS 7.4
					at, n = struct.unpack_from('<HH', data, 68)
					name = data[at:at + 2 * n].decode('utf-16-le') or 'master'
					reply = token(0xE3, b'\1' + bvar(name) + bvar(name)) + token(0xAD, b'\1\x74\0\0\4' + bvar('MEXR') + bytes([15, 0, 0, 0])) + done()
				else:
					try: reply = rpc(db, data) if kind == 3 else batch(db, data)
					except (sqlite3.Error, ValueError) as e: reply = message(str(e), 16, 0xAA) + done(2, kind=0xFE if kind == 3 else 0xFD)
				send(self.request, 4, reply)
		except (EOFError, OSError): pass
		finally: db.close()

def query(host, port, sql):  # the client half: runs one statement, returns its rows
	with socket.create_connection((host, port)) as sock:
		f = sock.makefile('rb')
		for kind, data in ((0x12, b'\xFF'), (0x10, struct.pack('<I', 94) + bytes(90)), (1, struct.pack('<I', 4) + sql.encode('utf-16-le'))):
			send(sock, kind, data)
			reply = receive(f)[1]
	pos, rows, columns = 0, [], 0
	while pos < len(reply):
		kind, pos = reply[pos], pos + 1
		if kind == 0x81:
			columns, pos = struct.unpack_from('<H', reply, pos)[0], pos + 2
			for _ in range(columns): pos += 15 + 2 * reply[pos + 14]
		elif kind == 0xD1:
			rows.append([])
			for _ in range(columns):
				n, pos = struct.unpack_from('<H', reply, pos)[0], pos + 2
				rows[-1].append(None if n == 0xFFFF else reply[pos:pos + n].decode('utf-16-le'))
				pos += n % 0xFFFF
		elif kind in (0xFD, 0xFE): pos += 12
		elif kind == 0xAA: raise RuntimeError(reply[pos + 10:pos + 10 + 2 * struct.unpack_from('<H', reply, pos + 8)[0]].decode('utf-16-le'))
		else: pos += 2 + struct.unpack_from('<H', reply, pos)[0]
	return rows

if __name__ == '__main__':
	port, DB = int(sys.argv[1]), sys.argv[2]
	if not os.path.exists(DB):
		with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'mexr.sql')) as f: sqlite3.connect(DB).executescript(f.read())
	socketserver.ThreadingTCPServer.allow_reuse_address = socketserver.ThreadingTCPServer.daemon_threads = True
	socketserver.ThreadingTCPServer(('127.0.0.1', port), Connection).serve_forever()
