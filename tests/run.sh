#!/bin/bash
dotnet build -o bin >/dev/null || exit 1
exe=$PWD/bin/BimQualitySetup.exe revit=$PWD/stubs/revit
export TMPDIR=$(mktemp -d) && cd $TMPDIR
export ProgramFiles=$PWD/pf APPDATA=$PWD/ad LOCALAPPDATA=$PWD/la ProgramData=$PWD/pd
new=ad/Autodesk/Revit/Addins old=pd/Autodesk/Revit/Addins/2023 setup=la/BimQuality/Setup.exe
t() { eval "$2" &>/dev/null && ((++pass)) || { ((++fail)); echo "FAIL: $1"; }; }
is() { mono "${@:2}"; [ $? = $1 ]; }
key() { xdotool search --sync --name Setup key Return "$@"; }
ui() { key sleep 2 key Return & mono $exe $1; }
$revit 2023; $revit 2025 run & sleep 1
t "Revit running" 'is 3 $exe /silent'
kill $!; mkdir -p $old && touch $old/BimQuality.addin && chattr +i $old/*
t "old version stays" 'is 4 $exe /silent'
chattr -i $old/*; rm -r la
t "silent install" 'mono $exe /silent && ls $new/2025/BimQuality.dll $setup la/*/2023/BimQuality.addin'
t "log" 'grep /silent BimQualitySetup.log'
t "silent uninstall" 'mono $setup /silent /uninstall && [ ! -e $new/2025/BimQuality.dll -a ! -e $setup ]'
touch $old/BimQuality.addin
t "removelegacy" 'mono $exe /removelegacy b && ls b/2023/BimQuality.addin'
t "wizard install" 'ui && ls $new/2023/BimQuality.addin'
t "wizard uninstall" 'ui /uninstall && [ ! -e $new/2023/BimQuality.addin ]'
sed 's/<Config>/<Cxnfig>/' $exe > bad.exe
t "damaged" 'key & is 1 bad.exe'
echo "${pass:-0} passed, ${fail:-0} failed"
[ -z "$fail" ]
