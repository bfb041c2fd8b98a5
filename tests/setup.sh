#!/usr/bin/env bash
# Runs the built Setup.exe with mono, each case in its own empty HOME and working directory,
# with stubs/ first on PATH. Run after `dotnet build`.
root=$(cd "$(dirname "$0")/.." && pwd)
exe=$root/bin/Debug/net48/Setup.exe
raw=$root/obj/Debug/net48/Setup.exe
marker=AAIAUDIT_SFX_ZIP_V1
passed=0 failed=0
scratch=$(mktemp -d)
trap 'rm -rf "$scratch"' EXIT
unset XDG_DATA_HOME MONO_REGISTRY_PATH

check() {
    if eval "$2" 2>/dev/null; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1: $2"; fi
}

# Makes a fresh HOME (also the working directory) and sets the paths that Setup writes under it.
fresh() {
    home=$(mktemp -d "$scratch/home.XXXX")
    app="$home/.local/share/Northwind Labs/NCD"
    lnk="$home/Northwind Labs/NCD Workbench.lnk"
    reg=$home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/northwindlabs-ncd
}

# Runs a Setup.exe in the current HOME; sets out, err and rc.
run() {
    local setup=$1; shift
    out=$(cd "$home" && HOME=$home PATH="$root/stubs:$PATH" mono "$setup" "$@" 2>"$scratch/err")
    rc=$?
    err=$(cat "$scratch/err")
}

# Prints n as 8 little-endian bytes.
le64() {
    local i
    for i in 0 1 2 3 4 5 6 7; do printf "\\$(printf %03o $(( ($1 >> (8 * i)) & 255 )))"; done
}

# Bad installers: no payload, a payload that is not a ZIP, a length that reaches before the file's start.
fresh
run "$raw"
check "no payload" '[ $rc = 1 ] && [ "$err" = "Setup failed: Marker not found; corrupt Setup.exe" ] && [ ! -e "$app" ]'
bad=$home/notzip.exe
{ cat "$raw"; printf 'notazip!%s' $marker; le64 8; } > "$bad"
run "$bad"
check "not a ZIP" '[ $rc = 1 ] && [ "$err" = "Setup failed: Payload is not a ZIP" ]'
bad=$home/offset.exe
{ cat "$raw"; printf %s $marker; le64 $(( $(wc -c < "$raw") + ${#marker} + 8 )); } > "$bad"
run "$bad"
check "offset before start" '[ $rc = 1 ] && [ "$err" = "Setup failed: Invalid zip offset" ]'

# Install: files, scripts, shortcut and registry entry.
fresh
run "$exe"
check "install" '[ $rc = 0 ] && grep -qxF "Installed to: $app" <<< "$out"'
check "payload" 'cmp -s "$app/src/server.js" "$root/stubs/ncd/src/server.js"'
check "start.bat" '[ "$(tail -n 1 "$app/start.bat" | tr -d "\r")" = "\"%NODE%\" src\\server.js" ] && grep -qF ":4205 .*LISTENING" "$app/start.bat"'
check "uninstall.cmd" 'grep -qF "rd /s /q \"$app\"" "$app/uninstall.cmd"'
check "shortcut" 'grep -qxF "TargetPath=$app/start.bat" "$lnk"'
check "registry" 'grep -qF ">NCD Workbench<" "$reg/values.xml" && grep -qF "type=\"string\">$app<" "$reg/values.xml" && grep -qF ">&quot;$app/uninstall.cmd&quot;<" "$reg/values.xml"'

# Reinstall, quiet: the old install is replaced whole.
touch "$app/stray.txt"
run "$exe" /S
check "quiet reinstall" '[ $rc = 0 ] && [ -z "$out$err" ] && [ ! -e "$app/stray.txt" ] && [ -f "$app/start.bat" ]'

# Reinstall over an old install with a file that can't be deleted: the new install is still whole.
chattr +i "$app/src/server.js"
run "$exe" /S
check "reinstall over a locked file" '[ $rc = 0 ] && [ -f "$app/start.bat" ] && [ -f "$app/uninstall.cmd" ]'
chattr -R -i "$home/.local"

# Uninstall removes everything; a second, quiet one still succeeds.
run "$exe" /UNINSTALL
check "uninstall" '[ $rc = 0 ] && [ "$out" = "Uninstalled NCD Workbench" ] && [ ! -e "$app" ] && [ ! -e "$lnk" ] && [ ! -e "$reg" ]'
run "$exe" /uninstall /s
check "uninstall twice" '[ $rc = 0 ] && [ -z "$out$err" ]'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
