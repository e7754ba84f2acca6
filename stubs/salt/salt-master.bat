# Stand-in for salt-master: accepts connections on localhost at ret_port of conf/master.d/nisysmgmt.conf beside it (4506 when unset) until killed.
port=$(sed -n 's/^ret_port: *//p' "$(dirname "$0")/conf/master.d/nisysmgmt.conf" 2>/dev/null)
echo "salt-master listening on port ${port:=4506}"
exec python3 -c '
import socket, sys
server = socket.create_server(("localhost", int(sys.argv[1])))
while True:
    server.accept()' "$port"
