#!/bin/sh
# Starts the stand-ins and the launcher (built in out/) under Xvfb; screenshot: out/okno.png.
# Logs: stubs/out/*.log. Ends all on Ctrl+C or when the launcher and the game are closed.
cd "$(dirname "$0")"
sh setup.sh
O=$PWD/out; rm -rf $O/zrodlo $O/www; mkdir -p $O/zrodlo/pliki
cp $O/client.exe $O/zrodlo/pliki/client.exe
echo "Witaj na serwerze! Dziś restart o 6:00." > $O/zrodlo/wiadomosci.txt; echo 1 > $O/zrodlo/wersja
python3 serwery.py aktualizacje $O/zrodlo $O/www > $O/aktualizacje.log 2>&1 &
python3 serwery.py strona $O/strona.crt $O/strona.key $O/bledy.log > $O/strona.log 2>&1 &
python3 serwery.py gra > $O/gra.log 2>&1 &
python3 serwery.py discord $O/discord.log > /dev/null 2>&1 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT INT TERM
cp $O/libuser32.so ../out/
Xvfb :7 -screen 0 1024x768x24 > /dev/null 2>&1 &
sleep 1
DISPLAY=:7 mono ../out/Launcher.exe &
sleep ${ZRZUT_PO:-8}; DISPLAY=:7 import -window root $O/okno.png
wait %5
