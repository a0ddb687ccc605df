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

# The stand-in for DIAN's service serves HTTPS with the development certificate, trusted through
# OpenSSL's folder (the command exits 4 as browsers' stores are missing).
dotnet dev-certs https --trust || [ $? -eq 4 ]
export SSL_CERT_DIR=$HOME/.aspnet/dev-certs/trust:/usr/lib/ssl/certs
dotnet build stubs/DianServicio
setsid dotnet run --no-build --project stubs/DianServicio --urls https://localhost:5443 &
servicio=$!
trap 'kill -- -$servicio' EXIT
timeout 120 bash -c 'until curl -sk -o /dev/null https://localhost:5443/; do sleep 1; done'

dotnet test tests/SignSoapMessage.Tests
