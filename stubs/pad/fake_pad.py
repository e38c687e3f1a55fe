#!/usr/bin/env python3
"""Stand-in for a gamepad on Linux, as the launcher reads one (EvdevPads): under <root> it makes dev/input/<node>, a
FIFO carrying the 24-byte input_event records a controller's node gives, and sys/class/input/<node>/device with the
sysfs files the launcher judges a node by (capabilities/key with the south face button set, id/vendor, id/product).
It holds the FIFO open, so the launcher's open does not wait, then reads commands from its standard input, one a line:
  tap BUTTON              press, then release 0.1 s later (a b x y lb rb select start up down left right: the d-pad)
  press BUTTON
  axis x|y|ry VALUE       a stick axis on -32768..32767 (a FIFO reports no range, so the launcher assumes that one)
  unplug                  the device goes: its files are removed and the FIFO ends (end of input does the same)
Usage: fake_pad.py <root> [--node event0] [--vendor 045e] (the product is 028e)
The launcher reads /dev/input and /sys/class/input; to show it this device in their place (as root, in a mount
namespace of its own; make /dev/input first where the machine has none):
  unshare -m sh -c 'mount --bind <root>/dev/input /dev/input && mount --bind <root>/sys/class/input /sys/class/input
    && exec dotnet run --project LongshotLauncher'
"""
import argparse
import os
import shutil
import struct
import sys
import time

BUTTONS = {"a": 0x130, "b": 0x131, "y": 0x133, "x": 0x134, "lb": 0x136, "rb": 0x137, "select": 0x13a,
           "start": 0x13b, "up": 0x220, "down": 0x221, "left": 0x222, "right": 0x223}
AXES = {"x": 0x00, "y": 0x01, "ry": 0x04}
EV_SYN, EV_KEY, EV_ABS = 0x00, 0x01, 0x03

p = argparse.ArgumentParser()
p.add_argument("root")
p.add_argument("--node", default="event0")
p.add_argument("--vendor", default="045e")
a = p.parse_args()

node = os.path.join(a.root, "dev", "input", a.node)
sysfs = os.path.join(a.root, "sys", "class", "input", a.node)
device = os.path.join(sysfs, "device")
os.makedirs(os.path.join(device, "capabilities"), exist_ok=True)
os.makedirs(os.path.join(device, "id"), exist_ok=True)
# The key bitmap in 64-bit words, most significant first: BTN_SOUTH (0x130) is bit 48 of word 4.
with open(os.path.join(device, "capabilities", "key"), "w") as f:
    f.write("%x 0 0 0 0\n" % (1 << 48))
for name, value in (("vendor", a.vendor), ("product", "028e")):
    with open(os.path.join(device, "id", name), "w") as f:
        f.write(value + "\n")
os.makedirs(os.path.dirname(node), exist_ok=True)
if not os.path.exists(node):
    os.mkfifo(node)
# Read and write, so opening does not wait for the launcher and the launcher's open does not wait for a writer.
pipe = os.open(node, os.O_RDWR)


def event(type, code, value):
    now = time.time()
    os.write(pipe, struct.pack("<qqHHi", int(now), int(now % 1 * 1e6), type, code, value))


def report(type, code, value):
    event(type, code, value)
    event(EV_SYN, 0, 0)


for line in sys.stdin:
    words = line.split()
    if not words:
        continue
    command, args = words[0], words[1:]
    if command == "unplug":
        break
    elif command in ("tap", "press"):
        report(EV_KEY, BUTTONS[args[0]], 1)
        if command == "tap":
            time.sleep(0.1)
            report(EV_KEY, BUTTONS[args[0]], 0)
    elif command == "axis":
        report(EV_ABS, AXES[args[0]], int(args[1]))
    else:
        sys.exit("unknown command: " + command)

# As an unplugged node: gone from the folders first, so it is not opened again, then its reader sees the end.
os.unlink(node)
shutil.rmtree(sysfs)
os.close(pipe)
