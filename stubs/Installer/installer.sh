#!/bin/sh
# Stand-in for the installer packages the launchers start (Data/MOBILEStarterDataB64.exe,
# Data/MOBILEEngineerDataF64.exe). It installs nothing: it only shows that it was started by
# printing its own path and arguments and writing them to "<its path>.started".
echo "Installer stand-in started: $0 $*"
echo "$0 $*" > "$0.started"
