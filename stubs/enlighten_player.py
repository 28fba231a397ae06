#!/usr/bin/env python3
"""Stand-in for an Enlighten player; not a real one.

Listens on the Enlighten UDP port, joins the Enlighten multicast group, and prints each call XML.
The port and group are the ones in stubs/Integrate.Shared/Enlighten.cs.
"""
import socket

PORT = 30300
GROUP = "239.255.30.30"


def main():
    with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as udp:
        udp.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        udp.bind(("", PORT))
        udp.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP,
                       socket.inet_aton(GROUP) + socket.inet_aton("0.0.0.0"))
        while True:
            data, sender = udp.recvfrom(65536)
            print(f"{sender[0]}: {data.decode()}", flush=True)


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        pass
