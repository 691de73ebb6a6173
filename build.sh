#!/bin/sh
# Makes the stand-ins, publishes serial 1 of the stand-in game into out/site, builds the installer
# (which embeds that catalog) and runs the tests under Xvfb.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build -c Release stubs/launcher/Launcher.csproj
dotnet build -c Release stubs/publisher/Publisher.csproj
rm -rf out
mkdir -p out/game
cp -R stubs/game/. out/game/
cp stubs/launcher/bin/Release/net48/Libera.exe out/game/
mono stubs/publisher/bin/Release/net48/Publisher.exe out/game 1 out/site
xvfb-run -a dotnet test -c Release tests/LiberaSetup.Tests.csproj
