#!/bin/sh
# Makes the sample companies' SQLite databases acme.db and beta.db, from the table script, with a
# few notifications, in the given folder (default: the service's build output, where it runs).
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
out=${1:-$root/src/bin/Debug/net48}
for db in acme beta; do
	rm -f "$out/$db.db"
	sqlite3 "$out/$db.db" < "$root/src/UPData/UP_OnLine_Notify.sql"
done
sqlite3 "$out/acme.db" <<'SQL'
INSERT INTO [UP_OnLine_Notify] VALUES ('a-1', 'mario', '2026-12-01T08:00:00', 1, '{"to":"mario@example.com"}', NULL, NULL, NULL);
INSERT INTO [UP_OnLine_Notify] VALUES ('a-2', 'mario', '2026-12-01T09:00:00', 3, '{"to":"mario@example.com;anna@example.com","cc":"office@example.com"}', NULL,
 '{"guid":"r-1","user":"mario","date":"2026-12-01T08:55:00","description":"Invoices import","runat":"2026-12-01T09:00:00","Task":{"task":"IMP01","description":"Import","step":2}}',
 '{"date":"2026-12-01T09:00:00","enddate":"2026-12-01T09:04:30","records":120,"recordsOK":118,"recordsKO":2,"message":"Done with 2 rejected rows","log":"row 7: no customer","logerrors":2,"logwarnings":0,"logmessages":5}');
INSERT INTO [UP_OnLine_Notify] VALUES ('a-3', 'anna', '2026-12-02T10:00:00', 4, NULL, '{"eMailWorker":{"to":"anna@example.com"},"eMail":{"bcc":"audit@example.com"}}',
 '{"guid":"r-2","user":"anna","date":"2026-12-02T09:59:00","description":"Orders export"}',
 '{"date":"2026-12-02T10:00:00","message":"Connection lost"}');
SQL
sqlite3 "$out/beta.db" <<'SQL'
INSERT INTO [UP_OnLine_Notify] VALUES ('b-1', 'luca', '2026-12-01T12:00:00.125', 3, NULL, '{"eMailBranch":{"to":"branch@example.com","cc":"luca@example.com"}}', NULL, NULL);
SQL
