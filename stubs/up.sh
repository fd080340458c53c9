#!/bin/sh
# Brings up the stand-ins the program talks to here (idempotent; run as root on Debian):
#   - cupsd (the print spooler behind stubs/win32) with two held queues: HIS-Printer, the
#     clinic printer the HIS prints to, and Forward-Printer, a real printer to forward to.
#     Jobs on them stay queued (cupsdisable), as they do while a Windows spooler despools.
#   - stubs/server/server.py, the cloud service, on 127.0.0.1:${PRITETRO_PORT:-18080}, with
#     its drafts in ${PRITETRO_DATA:-/tmp/pritetro-server} and update builds in
#     ${PRITETRO_RELEASES:-/tmp/pritetro-releases}.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
port=${PRITETRO_PORT:-18080}
data=${PRITETRO_DATA:-/tmp/pritetro-server}
releases=${PRITETRO_RELEASES:-/tmp/pritetro-releases}

if ! grep -q '^FileDevice Yes' /etc/cups/cups-files.conf 2>/dev/null; then
    echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
    pkill -x cupsd && sleep 1 || true   # a scheduler started by the package reads it only at start
fi
# lpstat -r exits 0 either way, so its words tell whether the scheduler runs.
if ! lpstat -r 2>/dev/null | grep -q 'is running'; then
    cupsd
    for i in $(seq 1 50); do lpstat -r 2>/dev/null | grep -q 'is running' && break; sleep 0.2; done
fi
for q in HIS-Printer Forward-Printer; do
    lpstat -p "$q" >/dev/null 2>&1 || lpadmin -p "$q" -E -v file:///dev/null
    cupsdisable "$q"
done
lpstat -d 2>/dev/null | grep -q 'HIS-Printer' || lpadmin -d HIS-Printer

if ! python3 -c "import socket,sys; s=socket.socket(); s.settimeout(1); sys.exit(s.connect_ex(('127.0.0.1', $port)))"; then
    mkdir -p "$data" "$releases"
    nohup python3 "$here/server/server.py" --port "$port" --data "$data" --releases "$releases" \
        >/tmp/pritetro-server.log 2>&1 &
    for i in $(seq 1 50); do
        python3 -c "import socket,sys; s=socket.socket(); s.settimeout(1); sys.exit(s.connect_ex(('127.0.0.1', $port)))" && break
        sleep 0.2
    done
fi
echo "stand-ins up: cupsd (HIS-Printer, Forward-Printer held), cloud stand-in http://127.0.0.1:$port"
