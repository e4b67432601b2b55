#!/usr/bin/env bash
# Stand-in for the printer device: starts the local CUPS server if it is not running and adds,
# if missing, the enabled queue PenseePrinter, which writes each job as a PDF (cups-pdf).
# Safe to run twice.
set -euo pipefail
running() { lpstat -r 2>/dev/null | grep -q 'is running'; }
if ! running; then
    cupsd
    for _ in $(seq 50); do running && break; sleep 0.2; done
fi
if ! lpstat -p PenseePrinter >/dev/null 2>&1; then
    lpadmin -p PenseePrinter -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
fi
cupsenable PenseePrinter
cupsaccept PenseePrinter
