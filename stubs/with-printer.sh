#!/usr/bin/env bash
# Runs COMMAND with the stand-in printer (stubs/PrinetixDevice, not a real Prinetix) as the serial port
# /dev/ttyUSB0, beside /dev/ttyUSB1, a listed port that cannot be opened, as the only ports it can see,
# and chrony serving this machine's clock as the NTP server. Needs root.
# Usage: stubs/with-printer.sh COMMAND...
set -u
if [ -z "${WITH_PRINTER_NAMESPACE:-}" ]; then
    for port in /dev/ttyUSB0 /dev/ttyUSB1; do
        if [ -e $port ] && [ ! -L $port ]; then
            echo "with-printer.sh: $port is a real device; unplug it to use the stand-in" >&2
            exit 1
        fi
    done
    WITH_PRINTER_NAMESPACE=1 exec unshare -m --propagation private "$0" "$@"
fi

stubs=$(cd "$(dirname "$0")" && pwd)
serial=PX12345678
tmp=$(mktemp -d)
pids=()
cleanup()
{
    kill "${pids[@]}" 2>/dev/null
    wait 2>/dev/null
    rm -f /dev/ttyUSB0 /dev/ttyUSB1
    rm -rf "$tmp"
}
trap cleanup EXIT

# Only these two ports are listed by SerialPort.GetPortNames(); ttyUSB1 is no tty and cannot be opened.
mount -t tmpfs none /sys/class/tty && mkdir -p /sys/class/tty/ttyUSB{0,1}/device/tty || exit 1
rm -f /dev/ttyUSB0
ln -sfn /dev/null /dev/ttyUSB1
socat pty,raw,echo=0,link=/dev/ttyUSB0 pty,raw,echo=0,link="$tmp/device" & pids+=($!)

printf 'local stratum 8\nallow 127.0.0.1\nbindaddress 127.0.0.1\ncmdport 0\npidfile %s\n' "$tmp/chronyd.pid" > "$tmp/chrony.conf"
chronyd -x -d -f "$tmp/chrony.conf" 2>"$tmp/chrony.log" & pids+=($!)

dotnet build "$stubs/PrinetixDevice" -o "$tmp/device-bin" -v q -nologo -clp:NoSummary >&2 || exit 1
until [ -e "$tmp/device" ]; do sleep 0.1; done
# The device's clock runs an hour behind; its paper roll goes to this script's standard output.
dotnet "$tmp/device-bin/PrinetixDevice.dll" "$tmp/device" "$serial" -3600 > "$tmp/paper" & pids+=($!)
until [ -s "$tmp/paper" ]; do sleep 0.1; done
tail -f "$tmp/paper" & pids+=($!)

export FiscalPrinter__SerialNumber=$serial FiscalPrinter__NtpServer=127.0.0.1
"$@"
