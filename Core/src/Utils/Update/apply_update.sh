#!/bin/bash
# Puts a staged update in place once the app has exited; written out and started by UpdateApplier.
# Args: pid, target dir, staged app dir, stage dir, relaunch (1|0), log path, status path.
pid=$1 target=$2 staged=$3 stage=$4 relaunch=$5 log=$6 status=$7
exec >>"$log" 2>&1
fail() { echo "update failed: $1"; echo "$1" >"$status"; rm -rf "$stage"; exit 1; }

while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
mv "$target" "$stage/old" || fail "could not move $target aside"
if ! mv "$staged" "$target"; then
  mv "$stage/old" "$target"
  fail "could not move the new version into $target"
fi
rm -rf "$stage"
echo "updated $target"

if [ "$relaunch" = 1 ]; then
  if [ "$(uname)" = Darwin ]; then open "$target"; else cd "$target" && nohup ./AutocamGUI >/dev/null 2>&1 & fi
fi
