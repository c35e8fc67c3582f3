# Starts the local test peers: InspIRCd 3 (clients on 127.0.0.1:6667, services link on 127.0.0.1:7000)
# linked to Atheme (NickServ, ChanServ, SaslServ). Run with bash; IRC_DIR (default /tmp/monochrome-irc)
# gets the generated config, logs and the PIDs (inspircd.pid.run, atheme.pid.run); stop-irc.sh stops them.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
D="${IRC_DIR:-/tmp/monochrome-irc}"
mkdir -p "$D/atheme/etc" "$D/atheme/var"
sed "s|\$IRC_DIR|$D|g" "$here/insp/inspircd.conf.in" > "$D/inspircd.conf"
cp "$here/atheme/atheme.conf" "$D/atheme/etc/atheme.conf"
echo "Test server" > "$D/inspircd.motd"
inspircd --config="$D/inspircd.conf" --nofork --runasroot > "$D/inspircd.out" 2>&1 &
echo $! > "$D/inspircd.pid.run"
for i in $(seq 1 100); do nc -z 127.0.0.1 7000 && nc -z 127.0.0.1 6667 && break; sleep 0.1; done
rm -f "$D/atheme/var/services.db"
atheme-services -n -c "$D/atheme/etc/atheme.conf" -D "$D/atheme/var" \
  -l "$D/atheme/var/atheme.log" -p "$D/atheme/var/atheme.pid" > "$D/atheme.out" 2>&1 &
echo $! > "$D/atheme.pid.run"
for i in $(seq 1 100); do grep -q 'finished synching with uplink' "$D/atheme.out" && break; sleep 0.1; done
grep -q 'finished synching with uplink' "$D/atheme.out" || { echo "atheme did not link" >&2; exit 1; }
echo "inspircd pid $(cat "$D/inspircd.pid.run"), atheme pid $(cat "$D/atheme.pid.run"): linked"
