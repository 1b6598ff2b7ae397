# Общее для start.sh и test.sh: Wine (ставится, если нет), свой префикс, RID для публикации.
export WINEPREFIX="${WINEPREFIX:-$PWD/.wine}" WINEDEBUG=-all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
if ! command -v wine >/dev/null; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y wine64
fi
RID=win-x64
[ "$(uname -m)" = aarch64 ] && RID=win-arm64

# publish PROJECT OUT: самодостаточная сборка под Windows
publish() { dotnet publish "$1" -c Release -r "$RID" --self-contained -o "$2" -v q -nologo >&2; }

# cores DIR: стенд-ин ядер в DIR/core — sing-box.exe и его копия xray.exe
cores() {
    publish stubs/cores "$1/core"
    cp "$1/core/sing-box.exe" "$1/core/xray.exe"
}
