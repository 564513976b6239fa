#!/usr/bin/env bash
# Compiles the pixel shaders of WelvoVan/src/Effects and embeds the bytecode.
#
# Each Effects/Name.hlsl names its profile on a line "// profile: ps_2_0" (or ps_3_0); its entry
# point is main. The script compiles it with D3DCompiler_47_cor3.dll, Microsoft's HLSL compiler
# that WPF ships (NuGet package Microsoft.WindowsDesktop.App.Runtime.win-x64), run under wine64
# through fxc_lite.c, and writes the bytes into the shaderBytes array of Effects/Name.cs.
#
# usage: tools/shaders/compile.sh [--check] [Name ...]
#   --check  compile and compare with the embedded bytes; change nothing, exit 1 on a mismatch.
#   Name     only these effects (default: every Effects/*.hlsl).
# Needs the Debian packages wine64 and gcc-mingw-w64-x86-64, and dotnet (to fetch the DLL).
# D3DCOMPILER_DLL may point at the DLL; SHADER_WORK sets the scratch folder.
set -euo pipefail

root=$(cd "$(dirname "$0")/../.." && pwd)
effects="$root/WelvoVan/src/Effects"
work=${SHADER_WORK:-${TMPDIR:-/tmp}/welvovan-shaders}
runtime_version=10.0.0
mkdir -p "$work"

check=0
if [[ ${1:-} == --check ]]; then check=1; shift; fi

for tool in x86_64-w64-mingw32-gcc /usr/lib/wine/wine64; do
    command -v "$tool" >/dev/null || { echo "missing $tool: apt-get install -y wine64 gcc-mingw-w64-x86-64" >&2; exit 1; }
done

# The compiler DLL, from the NuGet cache or restored into it.
dll=${D3DCOMPILER_DLL:-}
if [[ -z $dll ]]; then
    packages=${NUGET_PACKAGES:-$HOME/.nuget/packages}
    dll="$packages/microsoft.windowsdesktop.app.runtime.win-x64/$runtime_version/runtimes/win-x64/native/D3DCompiler_47_cor3.dll"
    if [[ ! -f $dll ]]; then
        mkdir -p "$work/restore"
        cat > "$work/restore/restore.csproj" <<PROJ
<Project Sdk="Microsoft.NET.Sdk">
  <PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup>
  <ItemGroup><PackageDownload Include="Microsoft.WindowsDesktop.App.Runtime.win-x64" Version="[$runtime_version]" /></ItemGroup>
</Project>
PROJ
        dotnet restore "$work/restore/restore.csproj" >&2
    fi
fi
[[ -f $dll ]] || { echo "D3DCompiler_47_cor3.dll not found at $dll" >&2; exit 1; }

exe="$work/fxc_lite.exe"
if [[ ! -f $exe || $root/tools/shaders/fxc_lite.c -nt $exe ]]; then
    x86_64-w64-mingw32-gcc -O2 -o "$exe" "$root/tools/shaders/fxc_lite.c"
fi

winpath() { local p; p=$(readlink -f "$1"); echo "Z:${p//\//\\}"; }

# Prints the bytes of a file as C# array lines, 40 to a line.
format_bytes() {
    od -An -v -tu1 "$1" | tr -s ' \n' '\n\n' | sed '/^$/d' |
        awk '{ line = line (n % 40 ? " " : "") $1 ","; n++ } n % 40 == 0 { print "            " line; line = "" }
             END { if (line != "") print "            " line }' | sed '$ s/,$//'
}

# Prints the lines between "shaderBytes =" ... "{" and "};" of a class file.
embedded() {
    awk '/shaderBytes =/ { found = 1 } found && /^[[:space:]]*\};/ { exit } inside { print } found && /\{[[:space:]]*$/ { inside = 1 }' "$1"
}

if [[ $# -eq 0 ]]; then
    set -- $(cd "$effects" && ls *.hlsl | sed 's/\.hlsl$//')
fi

status=0
for name in "$@"; do
    hlsl="$effects/$name.hlsl"
    cs="$effects/$name.cs"
    profile=$(sed -n 's|^// *profile: *\(ps_[23]_0\).*|\1|p' "$hlsl" | head -1)
    [[ -n $profile ]] || { echo "$name.hlsl: no '// profile: ps_2_0|ps_3_0' line" >&2; exit 1; }
    out="$work/$name.ps"
    rm -f "$out"
    if ! WINEDEBUG=-all /usr/lib/wine/wine64 "$exe" "$(winpath "$dll")" "$(winpath "$hlsl")" main "$profile" "$(winpath "$work")\\$name.ps" 2> "$work/$name.log" || [[ ! -s $out ]]; then
        grep -v '^wine: ' "$work/$name.log" >&2 || true
        echo "$name: compile failed" >&2
        exit 1
    fi
    grep -v '^wine: ' "$work/$name.log" >&2 || true
    format_bytes "$out" > "$work/$name.bytes"
    if [[ $check -eq 1 ]]; then
        if embedded "$cs" | cmp -s - "$work/$name.bytes"; then
            echo "$name: $profile, $(stat -c %s "$out") bytes, matches"
        else
            echo "$name: embedded bytes differ from $name.hlsl" >&2
            status=1
        fi
    else
        awk -v bytes="$work/$name.bytes" '
            /shaderBytes =/ { found = 1 }
            skip && /^[[:space:]]*\};/ { skip = 0; while ((getline line < bytes) > 0) print line }
            !skip { print }
            found && !done && /\{[[:space:]]*$/ { skip = 1; done = 1 }' "$cs" > "$work/$name.cs.new"
        cat "$work/$name.cs.new" > "$cs"
        echo "$name: $profile, $(stat -c %s "$out") bytes"
    fi
done
exit $status
