#!/bin/sh
# Starts mileVio with what it needs from stubs/: the stand-in ZentaNor service on 127.0.0.1:443 (https://localhost,
# https://api.localhost), the active-host setting pointed at it, then the program (callaTix on 127.0.0.1:60500).
set -eu
top=$(cd "$(dirname "$0")/.." && pwd)
sh "$top/stubs/ZentaNorService/trust.sh"
dotnet build "$top/BackEnd.sln" -v q -nologo >/dev/null
dotnet run --no-build --project "$top/stubs/ZentaNorService" &
service=$!
trap 'kill $service 2>/dev/null' EXIT INT TERM
prefs="${XDG_CONFIG_HOME:-$HOME/.config}/mileVio/preferences.json"
mkdir -p "$(dirname "$prefs")"
python3 - "$prefs" <<'PY'
import json, os, sys
path = sys.argv[1]
values = json.load(open(path)) if os.path.exists(path) else {}
values["activeHost"] = "localhost"
json.dump(values, open(path, "w"), indent=2)
PY
PATH="$top/stubs/MacHost:$PATH"; export PATH
cd "$top/001_source/src/mileVio.Start"
dotnet run --no-build
