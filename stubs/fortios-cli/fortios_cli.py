#!/usr/bin/env python3
# Stands in for a FortiGate's FortiOS CLI (stand-in, not FortiOS): it is the login shell
# (ForceCommand) of a private sshd, and answers what FortiOsCliSession sends for the FortiGate
# executor, the FortiGate/Fortinet discovery services and the connection tests:
#   config <path> / edit "<name>" / set <key> <value> (a quoted value may span lines up to its
#   closing quote) / unset / delete / next / end / abort, show [full-configuration] <path> [<name>],
#   get <path>, get system status, exit.
# The configuration lives in STATE (JSON: path -> settings, or path -> name -> settings for a
# table such as "vpn certificate local"), so each answer is built from what was set before.
#   sshd_config:  ForceCommand python3 stubs/fortios-cli/fortios_cli.py STATE
#   python3 stubs/fortios-cli/fortios_cli.py serve STATE
# The second form is the admin GUI: HTTPS on 127.0.0.1:<system global admin-sport> with the local
# certificate that admin-server-cert names (a self-signed one until then).
import json
import os
import shlex
import socket
import ssl
import subprocess
import sys
import tempfile
import threading

REFS = {"admin-server-cert", "servercert", "ssl-certificate"}  # keys naming a vpn certificate local
HIDDEN = {"private-key"}


def load(path):
    with open(path) as f:
        return json.load(f)


def save(path, state):
    with open(path + ".tmp", "w") as f:
        json.dump(state, f, indent=1)
    os.replace(path + ".tmp", path)


def quote(v):
    return v if v.isdigit() else '"' + v + '"'


def show(state, path, name):
    node = state.get(path)
    if node is None:
        return "Command fail. Return code -61\n"
    out = ["config " + path]
    if node and all(isinstance(v, dict) for v in node.values()):
        for entry, settings in node.items():
            if name and entry != name:
                continue
            out.append(f'    edit "{entry}"')
            out += [f"        set {k} {quote(v)}" for k, v in settings.items() if k not in HIDDEN]
            out.append("    next")
    else:
        out += [f"    set {k} {quote(v)}" for k, v in node.items() if k not in HIDDEN]
    return "\n".join(out + ["end"]) + "\n"


def get(state, path):
    g = state.get("system global", {})
    if path == "system status":  # the stand-in has one VDOM
        return (f"Version: FortiGate-VM64 v7.4.3 (stand-in)\nHostname: {g.get('hostname', 'FortiGate')}\n"
                "Virtual domain configuration: disable\n")
    node = state.get(path)
    if node is None:
        return "Command fail. Return code -61\n"
    lines = []
    for entry, settings in (node.items() if all(isinstance(v, dict) for v in node.values()) else [(None, node)]):
        if entry is not None:
            lines += [f"== [ {entry} ]", f"name: {entry}"]
        lines += [f"{k}: {v}" for k, v in settings.items() if k not in HIDDEN and "\n" not in v]
    return "\n".join(lines) + "\n"


def cli(path):
    state = load(path)
    frames = []  # [config path, entry being edited or None]
    snapshot = None

    def prompt():
        host = state.get("system global", {}).get("hostname", "FortiGate")
        where = f" ({frames[-1][1] or frames[-1][0].split()[-1]})" if frames else ""
        return f"{host}{where} # "

    def target():
        p, entry = frames[-1]
        node = state.setdefault(p, {})
        return node.setdefault(entry, {}) if entry is not None else node

    sys.stdout.write(prompt())
    sys.stdout.flush()
    while True:
        line = sys.stdin.readline()
        if not line:
            return
        # A quoted value may span lines: read on to its closing quote.
        while line.count('"') % 2 == 1:
            more = sys.stdin.readline()
            if not more:
                return
            line += more
        try:
            words = shlex.split(line.strip())
        except ValueError:
            words = ["?"]
        out = ""
        cmd = words[0] if words else ""
        if cmd == "exit" and not frames:
            return
        if not cmd:
            pass
        elif cmd == "config":
            if not frames:
                snapshot = json.loads(json.dumps(state))
            frames.append([" ".join(words[1:]), None])
        elif cmd in ("set", "unset") and frames and len(words) >= 2:
            key, value = words[1], " ".join(words[2:])
            if cmd == "unset":
                target().pop(key, None)
            elif key in REFS and value not in state.get("vpn certificate local", {}):
                out = f"entry not found in datasource\nvalue parse error before '{value}'\nCommand fail. Return code -3\n"
            elif key == "certificate" and "BEGIN CERTIFICATE" not in value or key == "private-key" and "PRIVATE KEY" not in value:
                out = f"value parse error before '{value[:20]}'\nCommand fail. Return code -8\n"
            else:
                target()[key] = value
        elif cmd == "edit" and frames and len(words) == 2:
            frames[-1][1] = words[1]
            state.setdefault(frames[-1][0], {}).setdefault(words[1], {})
        elif cmd == "delete" and frames and len(words) == 2:
            if state.get(frames[-1][0], {}).pop(words[1], None) is None:
                out = "entry not found in datasource\nCommand fail. Return code -3\n"
        elif cmd == "next" and frames:
            frames[-1][1] = None
            save(path, state)
        elif cmd == "end" and frames:
            frames.pop()
            save(path, state)
        elif cmd == "abort" and frames:
            state = snapshot
            frames.clear()
        elif cmd == "show" and len(words) >= 2:
            rest = words[2:] if words[1] == "full-configuration" else words[1:]
            # `show firewall vip NAME`: the last word names an entry when the path has no such key.
            name = rest[-1] if " ".join(rest) not in state and " ".join(rest[:-1]) in state else None
            out = show(state, " ".join(rest[:-1] if name else rest), name)
        elif cmd == "get" and len(words) >= 2:
            out = get(state, " ".join(words[1:]))
        else:
            out = "Unknown action 0\nCommand fail. Return code -1\n"
        sys.stdout.write(out + prompt())
        sys.stdout.flush()


def serve(path):
    """The admin GUI's TLS: each connection gets the certificate admin-server-cert names now."""
    state = load(path)
    port = int(state["system global"]["admin-sport"])
    work = tempfile.mkdtemp()
    factory = os.path.join(work, "factory.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=FortiGate",
                    "-days", "2", "-keyout", factory, "-out", factory], check=True, capture_output=True)
    listener = socket.create_server(("127.0.0.1", port))

    def handle(conn):
        state = load(path)
        cert = state.get("vpn certificate local", {}).get(state["system global"].get("admin-server-cert"))
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        if cert:
            with tempfile.NamedTemporaryFile("w", dir=work, suffix=".pem") as f:
                f.write(cert["certificate"] + "\n" + cert["private-key"] + "\n")
                f.flush()
                ctx.load_cert_chain(f.name)
        else:
            ctx.load_cert_chain(factory)
        try:
            with ctx.wrap_socket(conn, server_side=True) as tls:
                tls.sendall(b"HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")
        except (ssl.SSLError, OSError):
            conn.close()

    while True:
        conn, _ = listener.accept()
        threading.Thread(target=handle, args=(conn,), daemon=True).start()


if __name__ == "__main__":
    serve(sys.argv[2]) if sys.argv[1] == "serve" else cli(sys.argv[1])
