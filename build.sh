#!/usr/bin/env bash
# The one command: installs what the build and the tests need, builds the native stand-ins and
# the solution, starts the services the tests use and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all

# Debian packages (as root; CI runs this on a new machine).
if [ "$(id -u)" = 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel softhsm2 opensc pcscd gcc libp11-kit-dev libgdiplus xvfb libgsf-1-dev libgsf-bin pkg-config
  command -v npm >/dev/null || DEBIAN_FRONTEND=noninteractive apt-get install -y nodejs npm
fi

# --- 003: PKCS#11 stand-in, SoftHSM2 token, pcscd
# A SoftHSM2 token "Security Test" (user PIN 123456) holding an RSA key and its certificate, serial
# 1A2B3C4D5E (CKA_ID 01), and another certificate written twice, serial 0B0C0D0E (IDs 02 and 03).
# build/softhsm2/token_module.so is the chipset DLL stand-in (it defaults SOFTHSM2_CONF to this token);
# the example and the tests copy it to System32/akisp11.dll. The signer certificate and its key also go
# into Mono's CurrentUser My store. Keys are made once and kept; an earlier signer in the store is replaced.
T003="$PWD/build/softhsm2"
mkdir -p "$T003" && rm -rf "$T003/tokens" && mkdir "$T003/tokens"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$T003" > "$T003/softhsm2.conf"
gcc -shared -fPIC -Wall -I/usr/include/p11-kit-1 -DSOFTHSM2_DEFAULT_CONF="\"$T003/softhsm2.conf\"" \
  -o "$T003/token_module.so" stubs/SoftHsmTokenModule/token_module.c -ldl
SOFTHSM2_CONF="$T003/softhsm2.conf" softhsm2-util --init-token --free --label "Security Test" --pin 123456 --so-pin 12345678
for c in signer:0x1A2B3C4D5E other:0x0B0C0D0E; do
  [ -f "$T003/${c%%:*}.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -keyout "$T003/${c%%:*}.key" -out "$T003/${c%%:*}.pem" \
    -subj "/CN=Security Test ${c%%:*}" -days 3650 -set_serial "${c#*:}" 2>/dev/null
  openssl x509 -in "$T003/${c%%:*}.pem" -outform DER -out "$T003/${c%%:*}.der"
done
openssl pkcs8 -topk8 -nocrypt -in "$T003/signer.key" -outform DER -out "$T003/signer.key.der"
p11w() { pkcs11-tool --module "$T003/token_module.so" --login --pin 123456 --write-object "$T003/$1" --type "$2" --id "$3" --label "$4" >/dev/null; }
p11w signer.key.der privkey 01 signer && p11w signer.der cert 01 signer
p11w other.der cert 02 other && p11w other.der cert 03 other-copy
openssl pkcs12 -export -in "$T003/signer.pem" -inkey "$T003/signer.key" -passout pass:store \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out "$T003/signer.p12"
certmgr -list -c My | awk '/Serial Number: *5E4D3C2B1A/ { s = 1 } s && /Unique Hash:/ { print $3; s = 0 }' |
  while read -r h; do certmgr -del -c My "$h" >/dev/null; done  # an earlier run's signer (Mono shows the serial reversed)
certmgr -add -c -p store My "$T003/signer.p12" >/dev/null && certmgr -importKey -c -p store My "$T003/signer.p12" >/dev/null
pgrep -x pcscd >/dev/null || pcscd

# --- 004: strong-name verification stand-in
# mscoree.dll stand-in: the ProcessHost csproj copies it beside the host, where .NET looks for mscoree.dll.
gcc -shared -fPIC -O2 -Wall -o stubs/Mscoree/mscoree.dll.so stubs/Mscoree/mscoree.c

# --- 001: App Manager service stand-ins
# The App Manager service stand-in (stubs/AppManagerService), once plain (named pipe) and once legacy
# (Remoting), run from a copy in build/ so that the solution build below leaves its files alone; they
# register with the ServiceController stand-in and start the ProcessHost (built below) per call.
# A rerun ends the ones that the previous run started.
dotnet build stubs/AppManagerService/AppManagerService.csproj
S001="${SERVICECONTROLLER_STANDIN_DIR:-${TMPDIR:-/tmp}/servicecontroller-standin}"
for m in plain legacy; do
  p=$(cat "build/appmanager-$m.pid" 2>/dev/null || true)
  [ -n "$p" ] && grep -qs AppManagerService "/proc/$p/cmdline" && kill "$p"
done
rm -rf build/appmanager-service "$S001"/TalmeRo* && mkdir -p build
cp -r stubs/AppManagerService/bin/Debug/net48 build/appmanager-service
for m in plain legacy; do
  mono build/appmanager-service/AppManagerService.exe $([ $m = legacy ] && echo --legacy) --host \
    "$PWD/004_TalmeRoApplicationManagerProcess/bin/Debug/net10.0/TalmeRo.ApplicationManager.ProcessHost.dll" \
    > "build/appmanager-$m.log" 2>&1 &
  echo $! > "build/appmanager-$m.pid"
done
for i in $(seq 60); do [ "$(ls "$S001" 2>/dev/null | grep -c '^TalmeRo')" = 2 ] && break; sleep 1; done

# --- 005: sign-in service stand-in
# oidc-provider for the tests; they start it themselves (node server.mjs PORT) on a free loopback port.
(cd stubs/OidcSignIn && npm ci --no-audit --no-fund)

# --- 002: http.sys stand-in
# stubs/HttpApi stands in for httpapi.dll; Mono finds it through the dllmap in
# TalmeRo.Interop.DataObjects.dll.config and LD_LIBRARY_PATH.
mkdir -p build
gcc -shared -fPIC -O2 -o build/libhttpapi.so stubs/HttpApi/httpapi.c

# --- 002: structured storage stand-in
# stubs/Ole32 stands in for ole32.dll's StgCreateDocfile: a COM IStorage writing compound files through
# libgsf (dllmap in TalmeRo.Interop.DataObjects.dll.config); the tests read them back with libgsf-bin's gsf.
gcc -shared -fPIC -O2 -Wall -o build/libole32.so stubs/Ole32/ole32.c $(pkg-config --cflags --libs libgsf-1)
export LD_LIBRARY_PATH="$PWD/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

# --- 002: data objects
# Mono's WinForms registers custom clipboard formats (FileGroupDescriptorW, FileContents, the Chromium
# format) through its X11 driver, so the data object tests need a display: a virtual one (Xvfb).
# Xvfb picks a free display itself and writes its number once it accepts connections (a socket
# left in /tmp/.X11-unix by a server that is gone does not count).
rm -f build/xvfb-display
Xvfb -displayfd 3 -nolisten tcp 3>build/xvfb-display 2>build/xvfb.log &
for _ in $(seq 100); do [ -s build/xvfb-display ] && break; sleep 0.1; done
[ -s build/xvfb-display ] || { cat build/xvfb.log; echo "Xvfb did not start" >&2; exit 1; }
export DISPLAY=":$(cat build/xvfb-display)"

dotnet build Security.sln
dotnet test Security.sln --no-build
