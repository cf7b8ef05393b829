#!/bin/sh
# Stand-in for Windows' user profile list, HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList, which
# the engine's tray module opens before it starts a tray in each user session (and reads when it uninstalls).
# Mono install step (run by the engine's build on Linux; safe to run again): the key in Mono's machine registry,
# with ProfilesDirectory, the folder of this machine's user profiles. Linux users have no SIDs, so it lists none.
set -e
registry="${MONO_REGISTRY_PATH:-${MONO_CFG_DIR:-/etc}/mono/registry}"
key="$registry/LocalMachine/software/microsoft/windows nt/currentversion/profilelist"
[ -f "$key/values.xml" ] && exit 0
mkdir -p "$key"
printf '<values>\n<value name="ProfilesDirectory"\ntype="string">/home</value>\n</values>\n' > "$key/values.xml"
