#!/usr/bin/env python3
"""Stand-in for the UPB powerline interface module (PIM), a device that is not on this machine.

Makes a pseudo-terminal, links its slave at the path given as the one argument, and answers each
message that ends in "\\r": "PA\\r" when it starts with "\\x14" and its hex bytes, checksum included,
add up to 0 modulo 256 (the UPB checksum), else "PE\\r". Prints one line per message: the answer
and the hex, e.g. "PA 87040201FF2053". It keeps its own end of the slave open and raw, so its side
never sees a hang-up when the control closes the port after each command.
"""
import os
import pty
import signal
import sys
import tty


def answer(message):
    if not message.startswith(b"\x14"):
        return "PE", message
    text = message[1:]
    try:
        ok = len(text) > 0 and sum(bytes.fromhex(text.decode("ascii"))) % 256 == 0
    except ValueError:
        ok = False
    return ("PA" if ok else "PE"), text


def main():
    link = sys.argv[1]
    master, slave = pty.openpty()
    tty.setraw(slave)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    pending = b""
    try:
        while True:
            pending += os.read(master, 1024)
            while b"\r" in pending:
                message, pending = pending.split(b"\r", 1)
                reply, text = answer(message)
                os.write(master, reply.encode("ascii") + b"\r")
                print(reply, text.decode("ascii", "replace"), flush=True)
    finally:
        os.remove(link)


if __name__ == "__main__":
    main()
