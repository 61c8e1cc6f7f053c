#!/usr/bin/env python3
"""Stand-in for InstallAssist, the maker's install service.

Listens on UDP at 127.0.0.1 on a free port, which it writes to the file `port` in
<CommonApplicationData>/Syromex/ModuleUpgrade/ (/usr/share under Mono) and removes when it stops.
Each request is `<package> \\n <arguments> \\n Admin \\n <caller pid>`: it starts the package with
those arguments (a .exe through mono), answers `<ok>:<pid>` and reaps the process when it ends.
"""
import os
import shlex
import signal
import socket
import subprocess
import sys
import threading

FOLDER = "/usr/share/Syromex/ModuleUpgrade"
PORT_FILE = os.path.join(FOLDER, "port")


def start(message):
    package, arguments = (message.split(" \n ") + [""])[:2]
    command = [package] + shlex.split(arguments)
    if package.lower().endswith(".exe"):
        command.insert(0, "mono")
    process = subprocess.Popen(command)
    threading.Thread(target=process.wait, daemon=True).start()
    return process.pid


def stop(*_):
    try:
        os.remove(PORT_FILE)
    except OSError:
        pass
    sys.exit(0)


def main():
    os.makedirs(FOLDER, exist_ok=True)
    server = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    server.bind(("127.0.0.1", 0))
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    with open(PORT_FILE + ".new", "w") as f:
        f.write(str(server.getsockname()[1]))
    os.replace(PORT_FILE + ".new", PORT_FILE)
    print("InstallAssist stand-in listening on port", server.getsockname()[1], flush=True)
    while True:
        data, caller = server.recvfrom(65536)
        try:
            reply = "<ok>:%d" % start(data.decode("utf-8"))
        except Exception as error:
            reply = "<error>:%s" % error
        server.sendto(reply.encode("ascii", "replace"), caller)


if __name__ == "__main__":
    main()
