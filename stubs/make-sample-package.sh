#!/usr/bin/env bash
# Makes a sample package for the stand-in's download host (stubs/StandIn): SamplePackage.exe, a small
# Windows program that appends its arguments to ran.txt beside itself, with SamplePackage.ini, zipped
# with the agent's package password into <state>/downloads/SamplePackage.zip. Prints the package
# command to queue through POST /operator/commands.
# Usage: stubs/make-sample-package.sh <state folder> [version] [package name]
set -euo pipefail
state=$(realpath -m "${1:?state folder}")
version=${2:-1.0.0}
name=${3:-SamplePackage}
rid=$([ "$(uname -m)" = aarch64 ] && echo win-arm64 || echo win-x64)
command -v zip >/dev/null || { apt-get update -qq && apt-get install -y -qq zip; }

work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
mkdir -p "$work/src" "$work/$name"
cat > "$work/src/$name.csproj" <<PROJECT
<Project Sdk="Microsoft.NET.Sdk">
  <PropertyGroup>
    <OutputType>Exe</OutputType>
    <TargetFramework>net10.0</TargetFramework>
    <ImplicitUsings>enable</ImplicitUsings>
  </PropertyGroup>
</Project>
PROJECT
echo 'File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "ran.txt"), string.Join(" ", args) + Environment.NewLine);' > "$work/src/Program.cs"
dotnet publish "$work/src" -c Release -r "$rid" --self-contained -p:PublishSingleFile=true -p:PublishTrimmed=true \
  -o "$work/out" > "$work/publish.log" || { cat "$work/publish.log"; exit 1; }
cp "$work/out/$name.exe" "$work/$name/$name.exe"
echo "version=$version" > "$work/$name/$name.ini"

mkdir -p "$state/downloads"
rm -f "$state/downloads/$name.zip"
(cd "$work" && zip -q -r -P '<ZIP_PASSWORD>' "$state/downloads/$name.zip" "$name")
checksum=$(sha1sum "$state/downloads/$name.zip" | cut -d' ' -f1)
cat <<JSON
{"command":"Package","args":"[\"$name\",\"$name.exe\",\"false\",\"hello\"]","windowsPackageVersion":"$version","windowsDownloadUrl":"https://downloads.vendor.example/packages/$name.zip","windowsChecksum":"$checksum"}
JSON
