#!/bin/sh
# Builds the launcher and its tests, prepares the stand-ins and runs the tests under Xvfb.
set -e
cd "$(dirname "$0")/.."
dotnet build src/Launcher.csproj -c Release -o out -nologo -v q
sh stubs/setup.sh
mkdir -p tests/out
sed 's/%%DISCORD_APP_ID%%/123456789/' src/Config.cs > tests/out/Config.cs
mcs -nologo -out:tests/out/Testy.exe -main:Testy -r:System.Windows.Forms -r:System.Drawing \
	tests/Testy.cs tests/out/Config.cs $(ls src/*.cs | grep -v Config.cs)
cp stubs/out/libuser32.so tests/out/
xvfb-run -a mono tests/out/Testy.exe
