#!/usr/bin/env bash
# Builds the HCNetSDK stand-in (stubs/hcnetsdk.c) into stubs/out/libHCNetSDK.so; Gym.csproj copies it
# beside Gym.exe, where Mono finds it for VendorSdk's DllImport("HCNetSDK").
set -euo pipefail
cd "$(dirname "$0")"; mkdir -p out
gcc -shared -fPIC -O2 -Wall -Wno-format-truncation -o out/libHCNetSDK.so hcnetsdk.c
