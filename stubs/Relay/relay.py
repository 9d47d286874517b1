#!/usr/bin/env python3
# Stand-in for the bench power relay board that PowerRelay (Welvetro/src/PowerRelay.cs) drives
# over a serial port. It opens a pseudo-terminal, prints its path (for Port= in config/relay.ini)
# and the LD_PRELOAD library a Mono run needs for it, then answers each line "ON" or "OFF" with
# "OK" and writes the power state (ON/OFF) to the state file; any other line is answered "ERR".
# Mono's SerialPort sets the DTR/RTS lines on opening, which a pseudo-terminal lacks on this kernel:
# ptylines.c, built here, lets those calls pass. Usage: relay.py STATEFILE
import os, subprocess, sys, tempfile, tty

here = os.path.dirname(os.path.abspath(__file__))
shim = os.path.join(tempfile.gettempdir(), "ptylines.so")
subprocess.run(["gcc", "-shared", "-fPIC", "-o", shim, os.path.join(here, "ptylines.c"), "-ldl"], check=True)
master, slave = os.openpty()  # the slave stays open here, so the master reads on between clients
tty.setraw(slave)
print(os.ttyname(slave))
print(shim, flush=True)
line = b""
while True:
    for c in os.read(master, 64):
        if c != 10:
            line += bytes([c])
            continue
        command, line = line.strip().decode("ascii", "replace"), b""
        if command in ("ON", "OFF"):
            with open(sys.argv[1], "w") as f:
                f.write(command + "\n")
        os.write(master, b"OK\n" if command in ("ON", "OFF") else b"ERR\n")
        print(command, flush=True)
