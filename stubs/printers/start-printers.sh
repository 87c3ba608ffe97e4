#!/bin/sh
# Starts the printer stand-ins: installs the soldevo-file backend into CUPS, starts cupsd if it is
# not running, and creates the two queues the README uses, whose jobs land as files in
# $SOLDEVO_PRINTER_OUT/<queue> (default /var/spool/soldevo-printers):
#   Termica  - a thermal ESC/POS ticket printer (raw queue)
#   Ufficio  - an A4 office printer (raw queue; the program sends it PostScript)
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${SOLDEVO_PRINTER_OUT:-/var/spool/soldevo-printers}

install -m 0700 "$here/soldevo-file" /usr/lib/cups/backend/soldevo-file
pgrep -x cupsd >/dev/null || cupsd
for i in 1 2 3 4 5 6 7 8 9 10; do lpstat -r >/dev/null 2>&1 && break; sleep 0.5; done

for queue in Termica Ufficio; do
    mkdir -p "$out/$queue"
    lpadmin -p "$queue" -E -v "soldevo-file:$out/$queue" 2>/dev/null
done
lpstat -v
