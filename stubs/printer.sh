#!/usr/bin/env bash
# Stand-in for the receipt printer: a CUPS queue named "Receipt" that writes each job as a PDF
# (cups-pdf), into ~/PDF of the job's user unless the Out setting of /etc/cups/cups-pdf.conf says
# otherwise. It installs cups and cups-pdf when missing, starts cupsd when it is not running and
# adds the queue; running it again changes nothing. Needs root.
set -e
if ! command -v cupsd >/dev/null || [ ! -e /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq cups printer-driver-cups-pdf >/dev/null
fi
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
    setsid nohup cupsd -f >/dev/null 2>&1 < /dev/null &
    for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi
lpstat -p Receipt >/dev/null 2>&1 || lpadmin -p Receipt -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
cupsenable Receipt && cupsaccept Receipt
lpstat -p Receipt
