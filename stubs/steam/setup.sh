#!/bin/sh
# Stand-in for a Steam install with Valheim, made for the current HOME: a Steam library with a
# placeholder valheim.exe and libraryfolders.vdf, the steam stand-in, and SteamPath and SteamExe
# in Mono's registry (~/.mono/registry), where the launcher looks them up.
set -e
steam="$HOME/Steam"
mkdir -p "$steam/steamapps/common/Valheim"
echo "stand-in: valheim.exe (placeholder)" > "$steam/steamapps/common/Valheim/valheim.exe"
printf '"libraryfolders"\n{\n\t"0"\n\t{\n\t\t"path"\t\t"%s"\n\t}\n}\n' "$steam" > "$steam/steamapps/libraryfolders.vdf"
cp "$(dirname "$0")/steam" "$steam/steam"
chmod +x "$steam/steam"
key="$HOME/.mono/registry/CurrentUser/software/valve/steam"
mkdir -p "$key"
cat > "$key/values.xml" <<EOF
<values>
<value name="SteamPath" type="string">$steam</value>
<value name="SteamExe" type="string">$steam/steam</value>
</values>
EOF
echo "Valheim: $steam/steamapps/common/Valheim; Steam's launches: $steam/launches.log"
