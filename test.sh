#!/usr/bin/env bash
# Builds every part and runs all tests. Starts the PostgreSQL 15 cluster on 127.0.0.1:5433 that the
# tests use when it is not running yet (Debian's postgresql package must be installed).
set -euo pipefail
cd "$(dirname "$0")"
bash scripts/postgres.sh
dotnet build All.slnx -nologo -v:q
dotnet test All.slnx --no-build -nologo -v:q
