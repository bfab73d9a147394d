#!/bin/sh
# Stand-in setup for DPAPI's LocalFree (kernel32.dll) in the installed copy. Mono's /etc/mono/config
# sends kernel32.dll imports into Mono itself; the build copy's TalreRia.exe.config maps LocalFree to
# the kernel32 stand-in, but install and update copy TalreRia.exe alone. This adds the same map to the
# user's own Mono config (~/.mono/config), which Mono reads for every program of this user.
# Run once per user: sh stubs/native/map-kernel32.sh
set -e
cfg="$HOME/.mono/config"
grep -qs 'libkernel32.so' "$cfg" && exit 0
mkdir -p "$HOME/.mono"
[ -s "$cfg" ] || printf '<configuration>\n</configuration>\n' > "$cfg"
sed -i 's#</configuration>#\t<dllmap dll="i:kernel32.dll">\n\t\t<dllentry dll="libkernel32.so" name="LocalFree" target="LocalFree"/>\n\t</dllmap>\n</configuration>#' "$cfg"
