#!/usr/bin/env python3
"""Stand-in for the SYVAVEL protection server. Speaks what AttestationClient speaks: over Tcp one
'\\n'-ended line per message on a kept-open connection, over Https one POST to the ServerPath per
message. Checks each HELLO (mac, build id, time) and PING (session, mac, next sequence), signs each
answer with the session key, and prints each accepted HELLO and each PING's status. Its master
secret is its own copy of GuardSecrets'."""
import argparse
import base64
import hashlib
import hmac
import http.server
import secrets
import socketserver
import ssl
import sys
import threading
import time

MASTER_SECRET = base64.b64decode("8VrNmkQzJhnmK/9fndRbx0vuh/rEHoNsjyZ4SbyM7zk=")
sessions = {}
lock = threading.Lock()


def mac(key, text):
    return hmac.new(key, text.encode(), hashlib.sha256).hexdigest().upper()


def log(text):
    print(text, flush=True)


def answer(message, options):
    parts = message.strip().split("|")
    payload = "|".join(parts[:-1])
    if parts[0] == "HELLO" and len(parts) == 9:
        _, version, build, install_id, hardware, manifest, stamp, nonce, signature = parts
        if (version == "1" and build == options.build and stamp.isdigit() and abs(time.time() - int(stamp)) <= 300
                and hmac.compare_digest(signature.upper(), mac(MASTER_SECRET, payload))):
            session = secrets.token_hex(16)
            key = hmac.new(MASTER_SECRET, ("SESSION|%s|%s|%s" % (session, nonce, install_id)).encode(), hashlib.sha256).digest()
            with lock:
                sessions[session] = [key, 0]
            log("HELLO build=%s install=%s hardware=%s manifest=%s session=%s" % (build, install_id, hardware, manifest, session))
            reply = "OK|%s|%d" % (session, time.time())
            return reply + "|" + mac(secrets.token_bytes(32) if options.unsigned == "hello" else key, reply)
    elif parts[0] == "PING" and len(parts) == 7:
        _, session, _, sequence, status, digest, signature = parts
        with lock:
            state = sessions.get(session)
            accepted = (state is not None and sequence == str(state[1] + 1)
                        and hmac.compare_digest(signature.upper(), mac(state[0], payload)))
            if accepted:
                state[1] += 1
        if accepted:
            log("PING session=%s sequence=%s status=%s digest=%s" % (session, sequence, status, digest))
            reply = "PONG|%d|%s" % (time.time(), sequence)
            if options.policy:
                reply += "|POLICY|%s|%s" % tuple(options.policy)
            return reply if options.unsigned == "pong" else reply + "|" + mac(state[0], reply)
    log("REFUSED " + message.strip())
    return "DENIED"


class TcpHandler(socketserver.StreamRequestHandler):
    def handle(self):
        for line in self.rfile:
            self.wfile.write((answer(line.decode("utf-8", "replace"), self.server.options) + "\n").encode())


class HttpsHandler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != self.server.options.path:
            self.send_error(404)
            return
        body = self.rfile.read(int(self.headers.get("Content-Length", "0"))).decode("utf-8", "replace")
        reply = answer(body, self.server.options).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)

    def log_message(self, *args):
        pass


class TcpServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


class HttpsServer(http.server.ThreadingHTTPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=7788, help="Tcp port")
    parser.add_argument("--https-port", type=int, help="Https port (needs --cert and --key)")
    parser.add_argument("--cert")
    parser.add_argument("--key")
    parser.add_argument("--path", default="/guard", help="the ServerPath that Https posts to")
    parser.add_argument("--build", default="SYVAVEL-PROD-20260907-10", help="the accepted build id")
    parser.add_argument("--policy", nargs=2, choices=["0", "1"], metavar=("BLOCK_HACK_TOOLS", "BLOCK_REMOTE_APPS"),
                        help="answer each PONG with this signed policy")
    parser.add_argument("--unsigned", choices=["hello", "pong"],
                        help="answer HELLO signed with a key other than the session's, or PING with PONG|time|sequence bare")
    options = parser.parse_args()
    servers = [TcpServer(("127.0.0.1", options.port), TcpHandler)]
    if options.https_port:
        https = HttpsServer(("127.0.0.1", options.https_port), HttpsHandler)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(options.cert, options.key)
        https.socket = context.wrap_socket(https.socket, server_side=True)
        servers.append(https)
    for server in servers:
        server.options = options
        threading.Thread(target=server.serve_forever, daemon=True).start()
    log("LISTENING")
    try:
        threading.Event().wait()
    except KeyboardInterrupt:
        sys.exit(0)


if __name__ == "__main__":
    main()
