#!/usr/bin/env python3
"""Stand-in for the UPS, not the device itself: it plays the UPS side of a firmware download on
one end of a pseudo-terminal pair made by socat, doing the real protocol work. It redraws a debug
screen until FUPDN or FUPDL + CRLF arrives, answers "start image download" and 'C', checks header
block 0 and each STX block (block number, complement, CRC-16), ACKs good blocks and NAKs bad ones,
writes the image, cut to the header's size, to the output folder, ACKs EOT and starts over.
Usage: ups_device.py PORT OUTDIR [--nak-block N] [--can-block N]"""
import argparse
import os
import select
import tty

SOH, STX, EOT, ACK, NAK, CAN = 1, 2, 4, 6, 21, 24


def crc16(data):
    crc = 0
    for byte in data:
        crc ^= byte << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021 if crc & 0x8000 else crc << 1) & 0xFFFF
    return crc


def read(fd, count):
    data = b""
    while len(data) < count:
        data += os.read(fd, count - len(data))
    return data


def serve(fd, args):
    """Takes one download, then returns to the debug screen as the device does."""
    command = b""
    while b"FUPDN\r\n" not in command and b"FUPDL\r\n" not in command:
        os.write(fd, b"\x1b[2J\x1b[1;1HUPS debug screen\r\n" + b"=" * 20 + b"\r\n")
        if select.select([fd], [], [], 0.5)[0]:
            command += os.read(fd, 64)
    restart = b"FUPDN\r\n" in command
    os.write(fd, b"start image download\r\nC")

    expected, name, size, image = 0, "", 0, b""
    while True:
        start = read(fd, 1)[0]
        if start == EOT:
            break
        if start not in (SOH, STX):
            continue
        block = read(fd, (128 if start == SOH else 1024) + 4)
        number, payload = block[0], block[2:-2]
        good = (number == expected & 0xFF and block[1] == 0xFF - number
                and crc16(payload) == int.from_bytes(block[-2:], "big") and (start == STX) == (expected > 0))
        if not good or expected == args.nak_block:
            args.nak_block = None if good else args.nak_block
            print("NAK block", expected, flush=True)
            os.write(fd, bytes([NAK]))
            continue
        if expected == args.can_block:
            os.write(fd, bytes([CAN]))
            print("cancelled at block", expected, flush=True)
            return
        if expected == 0:
            name, size_text = payload.split(b"\0")[:2]
            name, size = os.path.basename(name.decode()), int(size_text)
            os.write(fd, bytes([ACK]) + b"C")
        else:
            image += payload
            os.write(fd, bytes([ACK]))
        expected += 1

    with open(os.path.join(args.out, name), "wb") as f:
        f.write(image[:size])
    print("received %s (%d bytes), restart %s" % (name, size, "asked" if restart else "not asked"), flush=True)
    os.write(fd, bytes([ACK]))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("port")
    parser.add_argument("out")
    parser.add_argument("--nak-block", type=int, help="NAK this data block once")
    parser.add_argument("--can-block", type=int, help="answer this data block with CAN")
    args = parser.parse_args()
    fd = os.open(args.port, os.O_RDWR | os.O_NOCTTY)
    tty.setraw(fd)
    while True:
        serve(fd, args)


if __name__ == "__main__":
    main()
