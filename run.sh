#!/bin/bash
# Installs what is missing (Debian's mono-devel, vsftpd, socat), starts the stand-ins on 127.0.0.1
# (stubs/stub_server.py for OSS and the web API, vsftpd for FTP, a socat echo for the gantry),
# then runs the tests (./run.sh test) or the example (./run.sh example ARGS...), and stops the stand-ins.
set -e
cd "$(dirname "$0")"
DATA=/tmp/labelws-stubs
missing=""
command -v mono >/dev/null || missing="$missing mono-devel"
[ -x /usr/sbin/vsftpd ] || missing="$missing vsftpd"
command -v socat >/dev/null || missing="$missing socat"
if [ -n "$missing" ]; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $missing
fi
mkdir -p $DATA/oss/labeltask $DATA/imgdata $DATA/plotcontent $DATA/ftp /var/run/vsftpd/empty
id labelftp >/dev/null 2>&1 || useradd -d $DATA/ftp -s /bin/bash labelftp
echo labelftp:labelftp123 | chpasswd

trap 'kill $(jobs -p) 2>/dev/null' EXIT
python3 stubs/stub_server.py 18080 $DATA &
/usr/sbin/vsftpd stubs/vsftpd.conf &
socat TCP-LISTEN:19100,bind=127.0.0.1,reuseaddr,fork PIPE &
for port in 18080 2121 19100; do
    for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
done

case "$1" in
    test) dotnet test tests/LabelWorkStation.Tests ;;
    example) shift; dotnet build examples -v q -nologo
             mono examples/bin/Debug/net48/LabelWorkStation.Example.exe "$@" ;;
    *) echo "usage: ./run.sh test | example ARGS..."; exit 2 ;;
esac
