#!/usr/bin/env bash
# Starts the client here with its stand-ins: CUPS with a cups-pdf queue as the printer, the
# stand-in print service with the sample jobs, and the client window (under Xvfb without a display).
set -euo pipefail
cd "$(dirname "$0")/.."
port=${PORT:-8750}
token=${TOKEN:-local-test-token}
packages="mono-devel libgdiplus xvfb xauth cups printer-driver-cups-pdf chromium"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
dotnet build -v q -nologo SelvavioPrintClient/SelvavioPrintClient.csproj
dotnet build -v q -nologo stubs/PrintService/PrintService.csproj
pgrep -x cupsd >/dev/null || /usr/sbin/cupsd
sleep 1
lpstat -e | grep -qx SelvavioPDF || lpadmin -p SelvavioPDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
mono stubs/PrintService/bin/Debug/net48/PrintService.exe "$port" "$token" stubs/sample/jobs.json &
service=$!
trap 'kill $service 2>/dev/null' EXIT
cat <<TXT
In the settings tab type:
  服务地址    http://127.0.0.1:$port/
  接入令牌    $token
  SumatraPDF  $PWD/stubs/SumatraPDF
  浏览器      $PWD/stubs/chromium
  PDF人工查看 $PWD/stubs/chromium
  认领延迟/分 0
tick 启用 on the SelvavioPDF row, then "保存并开始接单". Printed files land in ~/PDF (cups-pdf).
TXT
client=SelvavioPrintClient/bin/Debug/net48/SelvavioPrintClient.exe
if [ -n "${DISPLAY:-}" ]; then mono "$client"; else xvfb-run -a -s "-screen 0 1280x900x24" mono "$client"; fi
