#!/usr/bin/env bash
# The one test command: starts what the tests need (PostgreSQL for the SQL stand-ins, the MongoDB and
# SQL Server stand-ins), builds the solution and runs the xunit tests under Mono inside a virtual X display.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
bash stubs/pg/start.sh
bash stubs/mongod/start.sh
dotnet build XmlDbAdapter.sln -nologo -v q
bash stubs/SqlServer/start.sh
xvfb-run -a dotnet test tests/XmlDbAdapter.Tests --no-build -nologo "$@"
