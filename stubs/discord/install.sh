#!/bin/sh
# Installs the Discord stand-in where Voice Leveler looks for Discord under Mono, whose
# LocalApplicationData is $XDG_DATA_HOME (else ~/.local/share): Discord/Update.exe, a launcher
# script standing in for Discord's updater, and Discord/Discord, node under the name Discord, so
# the stand-in's process is named Discord as the real one is.
set -e
here=$(cd "$(dirname "$0")" && pwd)
(cd "$here" && npm install --no-audit --no-fund --silent)
dir="${XDG_DATA_HOME:-$HOME/.local/share}/Discord"
mkdir -p "$dir"
node=$(readlink -f "$(command -v node)")
rm -f "$dir/Discord"
ln "$node" "$dir/Discord" 2>/dev/null || cp "$node" "$dir/Discord"
cat > "$dir/Update.exe" <<LAUNCHER
#!/bin/sh
# Stands in for Discord's Update.exe: runs the Discord stand-in with what follows --process-start-args,
# and waits, so its end is noticed at once.
while [ \$# -gt 0 ]; do [ "\$1" = --process-start-args ] && args=\$2; shift; done
"$dir/Discord" "$here/discord.js" \$args >/dev/null 2>&1 & wait
LAUNCHER
chmod +x "$dir/Update.exe"
