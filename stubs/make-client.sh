#!/bin/bash
# Lays out a runnable stand-in client folder DIR from the build output: the guard with its config and the
# kernel32 stand-in, guard.settings (each KEY=VALUE argument replaces that key), the Lineage II stand-in,
# system\Option.ini with automation keys switched on, a repair asset and guard.manifest signed with the
# stand-in key. Under Mono a path written with backslashes is one file of that literal name in DIR.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
build=${GUARD_BUILD:-$stubs/../src/bin/Debug/net48}
client=$1
shift
mkdir -p "$client/system"
cp "$build/SYVAVEL_Guard.exe" "$build/SYVAVEL_Guard.exe.config" "$build/libkernel32-stub.so" "$build/guard.settings" "$client/"
cd "$client"
for setting in "$@"; do
  grep -v "^${setting%%=*}=" guard.settings > guard.settings.new || true
  echo "$setting" >> guard.settings.new
  mv guard.settings.new guard.settings
done
cp "$stubs/l2.sh" 'system\l2.exe'
chmod +x 'system\l2.exe'
ln -s '../system\l2.exe' system/l2.exe  # Mono's Process.Start turns the backslash into a folder
printf '[Options]\r\nHideAutoSkills=True\r\nHoldTarget=True\r\nHideHoldTarget=False\r\nSkillBox_Item_1=12\r\nHPUse=1\r\n' > 'system\Option.ini'
printf 'SYVAVEL interface package\n' > 'system\Interface.u'
cp 'system\Interface.u' 'guard-assets\system\Interface.u'
{
  echo SYVAVEL-GUARD-MANIFEST-V1
  echo build=SYVAVEL-PROD-20260907-10
  echo "file|SYVAVEL_Guard.exe|$(sha256sum < SYVAVEL_Guard.exe | cut -c1-64)|keep"
  for file in guard.settings 'system\l2.exe' 'system\Interface.u'; do
    echo "file|$file|$(sha256sum < "$file" | cut -c1-64)|lock"
  done
} > guard.manifest
"$stubs/sign-manifest.sh" .
