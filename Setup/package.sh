#!/bin/sh
# Builds the install package, package.sh LAUNCHER DIR: DIR/package.msi, in the stand-in MSI format
# that stubs/msiexec.exe reads (a tar archive of the install folder below LocalApplicationData),
# holding the launcher, the runtime and simulator stand-ins, and package-manifest.sha256.
set -e
stubs="$(dirname "$0")/../stubs"
dir="$2/Programs/LorbeRio CCTV Simulatörü"
rm -rf "$2"
mkdir -p "$dir/runtime/python" "$dir/tools/camera_simulator" "$stubs/bin"
gcc -shared -fPIC -o "$stubs/bin/kernel32.dll" "$stubs/kernel32.c"
gcc -shared -fPIC -o "$stubs/bin/shell32.dll" "$stubs/shell32.c"
gcc -shared -fPIC -o "$dir/runtime/python/python312.dll" "$stubs/python312.c"
cp "$1" "$dir/"
cp "$stubs/python.exe" "$dir/runtime/python/"
cp "$stubs/simulator.py" "$dir/tools/camera_simulator/"
(cd "$dir" && find . -type f ! -name package-manifest.sha256 | sort | while read -r file; do
  printf '%s\t%s\t%s\n' "$(sha256sum < "$file" | cut -c1-64)" "$(stat -c %s "$file")" "${file#./}"
done > package-manifest.sha256)
tar -cf "$2/package.msi" -C "$2" Programs
