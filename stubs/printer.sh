#!/usr/bin/env bash
# Stand-in for the shop's printer: CUPS with a CUPS-PDF queue named PDF, made the default.
# Every job printed to it lands as a PDF file in ~/PDF. Installs cups and
# printer-driver-cups-pdf when missing, starts cupsd and adds the queue.
set -euo pipefail
need=""
command -v cupsd >/dev/null || need="cups"
[ -e /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd ] || need="$need printer-driver-cups-pdf"
if [ -n "$need" ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $need
fi
up() { lpstat -r 2>/dev/null | grep -q "is running"; }
if ! up; then
  # a cupsd that does not answer (still stopping, or started on demand with no sockets) is replaced
  pkill -x cupsd || true
  while pgrep -x cupsd >/dev/null; do sleep 0.2; done
  cupsd
  for _ in $(seq 50); do up && break; sleep 0.2; done
fi
lpstat -v PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF
lpstat -v PDF
