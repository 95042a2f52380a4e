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
pgrep -x cupsd >/dev/null || cupsd
for _ in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done
lpstat -v PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF
lpstat -v PDF
