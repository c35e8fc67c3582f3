# Stops the peers that start-irc.sh started, by their PIDs.
D="${IRC_DIR:-/tmp/monochrome-irc}"
for f in "$D/atheme.pid.run" "$D/inspircd.pid.run"; do
  if [ -f "$f" ]; then kill "$(cat "$f")" 2>/dev/null || true; rm -f "$f"; fi
done
true
