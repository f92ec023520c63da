#!/usr/bin/env bash
# The one command: installs what the build and the tests need, builds the native stand-ins and
# the solution, starts the services the tests use and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all

# Debian packages (as root; CI runs this on a new machine).
if [ "$(id -u)" = 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel softhsm2 opensc pcscd gcc libp11-kit-dev libgdiplus
  command -v npm >/dev/null || DEBIAN_FRONTEND=noninteractive apt-get install -y nodejs npm
fi

# --- 003: PKCS#11 stand-in, SoftHSM2 token, pcscd

# --- 004: strong-name verification stand-in

# --- 001: App Manager service stand-ins

# --- 005: sign-in service stand-in

# --- 002: http.sys stand-in
# stubs/HttpApi stands in for httpapi.dll; Mono finds it through the dllmap in
# TalmeRo.Interop.DataObjects.dll.config and LD_LIBRARY_PATH.
mkdir -p build
gcc -shared -fPIC -O2 -o build/libhttpapi.so stubs/HttpApi/httpapi.c
export LD_LIBRARY_PATH="$PWD/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

dotnet build Security.sln
dotnet test Security.sln --no-build
