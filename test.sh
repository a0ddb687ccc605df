#!/usr/bin/env bash
# Builds the library, prepares PostgreSQL for the tests and runs them.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build src/SignSoapMessage.csproj

if ! service postgresql status >/dev/null 2>&1; then
    service postgresql start
fi
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""
if [ -z "$(su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'security'\"")" ]; then
    su postgres -c "createdb security"
fi
su postgres -c "psql -q -d security" < src/DataAccess/schema.sql

dotnet test tests/SignSoapMessage.Tests
