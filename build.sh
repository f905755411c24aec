#!/bin/sh
# Builds the whole program into out/ (the app folder): the native stand-ins, the stacker,
# ScaleBarApp in out/ScaleBar/, the diagnostic, and the test assemblies beside what they test.
# "./build.sh test" then runs every test under Xvfb with the xunit console runner on Mono.
set -e
cd "$(dirname "$0")"
make -s -C stubs
for project in 002_LANVETIA/LANVETIA.csproj 003_ScaleBarCSharp/ScaleBarApp.csproj 001_App/Diagnostic.csproj tests/*/*.csproj; do
  if [ -f "$project" ]; then dotnet build -nologo -v q "$project"; fi
done
if [ "$1" = test ]; then
  runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
  export PATH="$PWD/stubs:$PATH"
  export HOME="$(mktemp -d)" XDG_DATA_HOME="$(mktemp -d)" XDG_CONFIG_HOME="$(mktemp -d)"
  # One runner process per test assembly: under Mono the runner crashed when the stacker's
  # tests followed another assembly in the same process.
  status=0
  for tests in $(find out -name '*.Tests.dll' | sort); do
    xvfb-run -a -s "-screen 0 1600x1000x24" mono "$runner" "$tests" -noshadow -parallel none || status=1
  done
  exit $status
fi
