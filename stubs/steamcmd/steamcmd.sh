#!/usr/bin/env bash
# Stand-in for SteamCMD, Valve's downloader, which can't be had here. It reads +force_install_dir,
# +app_update and -beta, prints progress in SteamCMD's form and installs the srcds stand-in, kept in
# srcds-standin/ beside this script, into the install folder (for app 90 also as hlds_linux).
dir= app= beta=
while [ $# -gt 0 ]; do
    case "$1" in
        +force_install_dir) dir=$2; shift ;;
        +app_update) app=$2; shift ;;
        -beta) beta=$2; shift ;;
    esac
    shift
done
standin="$(cd "$(dirname "$0")" && pwd)/srcds-standin"
echo "Logging in user 'anonymous' to Steam Public...OK"
if [ -z "$dir" ] || [ -z "$app" ] || [ ! -x "$standin/srcds_linux" ]; then
    echo "Error! App '$app' state is 0x202 after update job."
    exit 8
fi
# A download takes its time: the install folder is written a second after the start.
sleep 1
echo "Update state (0x61) downloading, progress: 50.00 (1 / 2)"
mkdir -p "$dir" && cp -r "$standin"/. "$dir"/ && { [ "$app" != 90 ] || cp "$dir/srcds_linux" "$dir/hlds_linux"; } || { echo "Error! App '$app' could not be written to $dir."; exit 8; }
echo "Update state (0x61) downloading, progress: 100.00 (2 / 2)"
echo "Success! App '$app'${beta:+ (beta $beta)} fully installed."
