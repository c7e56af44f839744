#!/bin/bash
# Einmalige Einrichtung: Mono und Firebird 3 installieren, Firebird starten,
# Datenbankbenutzer und Datenbank aus aufgaben.sql anlegen, wie Config.ini sie nennt.
set -e
cd "$(dirname "$0")"

if ! command -v mono-service >/dev/null || ! command -v isql-fb >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete firebird3.0-server
fi

laeuft() { (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null; }
if ! laeuft; then
    mkdir -p /run/firebird3.0
    chown firebird:firebird /run/firebird3.0
    runuser -u firebird -- /usr/sbin/fbguard -daemon
    for i in $(seq 30); do laeuft && break; sleep 1; done
fi

wert() { sed -n "s/^$1=//p" ../AufgabenServer/Config.ini | tr -d '\r'; }
DB_NAME=$(wert DbName)
DB_USER=$(wert DbUser)
DB_PASS=$(wert DbPass)
. /etc/firebird/3.0/SYSDBA.password

{
    if [ -f "$DB_NAME" ]; then
        echo "CONNECT 'localhost:$DB_NAME' USER '$ISC_USER' PASSWORD '$ISC_PASSWORD';"
    else
        echo "CREATE DATABASE 'localhost:$DB_NAME' USER '$ISC_USER' PASSWORD '$ISC_PASSWORD';"
        cat aufgaben.sql
        echo "GRANT ALL ON KONFIGURATION TO USER $DB_USER;"
        echo "GRANT ALL ON AUFGABEN TO USER $DB_USER;"
    fi
    echo "CREATE OR ALTER USER $DB_USER PASSWORD '$DB_PASS';"
    echo "COMMIT;"
} | isql-fb -q -bail
