#!/usr/bin/env bash
# Adds a web app user through the site's Membership provider (SQLiteMembershipProvider, the same
# options as Web.config) to the Melvanor Server's database.
# Usage: add-user.sh USER PASSWORD MELVANOR-CODE [DATABASE]
#   DATABASE defaults to the server's Melvanor.Server/bin/Debug/net48/M9.s3db.
# Needs the built site (src/bin) and Mono's mcs.
set -euo pipefail
HERE=$(cd "$(dirname "$0")" && pwd)
DB=$(realpath "${4:-$HERE/../Melvanor.Server/bin/Debug/net48/M9.s3db}")
WORK=$(mktemp -d)
trap 'rm -rf "$WORK"' EXIT
cp "$HERE"/src/bin/*.dll "$HERE"/src/bin/System.Data.SQLite.dll.config "$WORK"
cat > "$WORK/AddUser.cs" <<'CS'
using System;
using System.Collections.Specialized;
using System.Web.Security;
using Melvanor.Common.SQLite;

public static class AddUser
{
    public static int Main(string[] args)
    {
        var provider = new SQLiteMembershipProvider();
        provider.Initialize("SQLiteMembershipProvider", new NameValueCollection {
            { "connectionStringName", "SQLiteConnection" }, { "applicationName", "Melvanor" }, { "enablePasswordReset", "true" },
            { "maxInvalidPasswordAttempts", "3" }, { "passwordAttemptWindow", "10" }, { "minRequiredPasswordLength", "6" } });
        SQLiteMembershipProvider.MelvanorCode = args[2];
        MembershipCreateStatus status;
        provider.CreateUser(args[0], args[1], "", "", "", true, null, out status);
        Console.WriteLine(status);
        return status == MembershipCreateStatus.Success ? 0 : 1;
    }
}
CS
cat > "$WORK/AddUser.exe.config" <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <connectionStrings>
    <add name="SQLiteConnection" connectionString="Data Source=$DB" />
  </connectionStrings>
</configuration>
XML
mcs -nologo -out:"$WORK/AddUser.exe" -r:"$WORK/Melvanor.Common.dll" -r:System.Web -r:System.Web.ApplicationServices -r:System.Configuration "$WORK/AddUser.cs"
mono "$WORK/AddUser.exe" "$1" "$2" "$3"
