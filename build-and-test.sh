#!/usr/bin/env bash
# Builds everything and runs the tests under Mono, started from the test output folder so that
# Application.StartupPath (Models/, Memento/) is that folder.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$(mktemp -d)}"
dotnet build ObdeDor.sln
cd tests/ObdeDor.Tests/bin/Debug/net48
mono xunit.console.exe ObdeDor.Tests.dll
