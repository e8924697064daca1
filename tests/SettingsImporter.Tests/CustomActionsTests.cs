/*
 * Tests run the settings custom action against settings.xml files built in temporary directories
 * and check the installer properties it sets on the in-memory Session. Most tests go through
 * Import, which writes the file, runs the action, deletes the directory and returns the session
 * for property checks. The no-file test instead captures standard output, because Session prints
 * every property change there.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace SettingsImporter.Tests
{
    public class CustomActionsTests
    {
        // Writes a settings.xml of the given keys and values to a new APPDIR and runs the action as the installer does.
        private static Session Import(params string[] keyValues)
        {
            string appDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(appDir);
            string adds = "";
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                adds += "<add key=\"" + keyValues[i] + "\" value=\"" + keyValues[i + 1] + "\" />";
            }
            File.WriteAllText(Path.Combine(appDir, "settings.xml"), "<configuration><appSettings>" + adds + "</appSettings></configuration>");
            Session session = new Session();
            // The action finds settings.xml through this property.
            session["APPDIR"] = appDir;
            Assert.Equal(ActionResult.Success, CustomActions.GetSettingsInfo(session));
            // The returned Session keeps its properties in memory, so they can still be read after
            // the directory is removed.
            Directory.Delete(appDir, true);
            return session;
        }

        [Fact]
        public void FullSettingsGiveEachProperty()
        {
            Session session = Import(
                "adpath", "LDAP://dc01.contoso.local/DC=contoso,DC=local", "aduser", "aduser1", "adpassword", "QWRQYXNzMQ==",
                "connectionstring", "Data Source=sql01;Initial Catalog=ChimeDb;User ID=sqluser1;Password=U3FsUGFzczE=",
                "servicedomain", "CONTOSO", "serviceuser", "svc1", "authscheme", "Negotiate", "engineid", "e1", "uniqueid", "u1",
                "wc_seekeruri", "sip:wc@contoso.com", "wc_seekerusername", "wcuser1", "wc_seekerpw", "V2NQYXNzMQ==",
                "wc_seekerdomain", "wcdomain", "wc_serverurl", "pool:443",
                "o365wc_seekeruri", "sip:o365@contoso.com", "o365wc_seekerusername", "o365user1", "o365wc_seekerpw", "TzM2NVBhc3Mx",
                "o365wc_seekerdomain", "o365domain", "o365wc_serverurl", "o365pool:443",
                "azureinstall", "true", "azuredomain", "azdomain", "azuread_tenantname", "tenant1", "azuread_tenantid", "tid1",
                "azuread_clientid", "cid1", "azuread_clientsecret", "secret1", "adv_db_opt", "true");
            // Password-type keys expect values that differ from the stored ones, so these entries
            // check the action's conversion, not plain copying.
            string[] expected =
            {
                "AD_SERVER_PROP", "dc01.contoso.local", "AD_USER_PROP", "aduser1", "AD_PW_PROP", "AdPass1",
                "SQL_SERVER_PROP", "sql01", "SQL_INITAL_CAT_PROP", "ChimeDb", "RBGAuthent_PROP", "SQLAuth",
                "CHIME_SQL_USER_PROP", "sqluser1", "CHIME_SQL_PW_PROP", "SqlPass1",
                "SERVICE_DOMAIN_PROP", "CONTOSO", "SERVICE_USER_PROP", "svc1", "AUTH_SCHEME_PROP", "Negotiate",
                "ENGINE_ID_PROP", "e1", "UNIQUE_ID_PROP", "u1",
                "WC_ONPREM_URI_PROP", "sip:wc@contoso.com", "WC_ONPREM_USER_PROP", "wcuser1", "WC_ONPREM_PW_PROP", "WcPass1",
                "WC_ONPREM_DOMAIN_PROP", "wcdomain", "WC_ONPREM_SERVER_PROP", "pool:443",
                "WC_O365_URI_PROP", "sip:o365@contoso.com", "WC_O365_USER_PROP", "o365user1", "WC_O365_PW_PROP", "O365Pass1",
                "WC_O365_DOMAIN_PROP", "o365domain", "WC_O365_SERVER_PROP", "o365pool:443",
                "AZURE_INSTALL_PROP", "true", "AZURE_DOMAIN_PROP", "azdomain", "AZURE_AD_TENANT_PROP", "tenant1",
                "AZURE_AD_TENANT_ID_PROP", "tid1", "AZURE_AD_CLIENT_ID_PROP", "cid1", "AZURE_AD_CLIENT_SECRET_KEY_PROP", "secret1",
                "ADV_DB_OPT_PROP", "true"
            };
            for (int i = 0; i < expected.Length; i += 2)
            {
                // Comparing "key=value" strings puts the property name into any failure message.
                Assert.Equal(expected[i] + "=" + expected[i + 1], expected[i] + "=" + session[expected[i]]);
            }
        }

        [Fact]
        public void NoSettingsFileSetsNoProperty()
        {
            Session session = new Session();
            // The random path is never created, so the action finds no settings file; this
            // property change prints before output is captured.
            session["APPDIR"] = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            ActionResult result = CustomActions.GetSettingsInfo(session);
            // Restoring the console before asserting keeps later output on the real console even
            // when an assertion fails.
            Console.SetOut(console);
            Assert.Equal(ActionResult.Success, result);
            // Session prints a line for each property set, so output holding only the begin
            // message shows that nothing was set.
            Assert.Equal("Begin GetSettingsInfo" + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void IntegratedSecurityGivesWindowsAuthWithoutCredentialsAndDefaultCatalog()
        {
            // The connection string has both a user and a password, which the expected empty
            // values show are dropped under integrated security; it names no catalog, giving the
            // default.
            Session session = Import("adpath", "LDAP://dc01/DC=contoso", "connectionstring", "Data Source=sql01;Integrated Security=True;User ID=sqluser1;Password=U3FsUGFzczE=");
            Assert.Equal("WindowsAuth", session["RBGAuthent_PROP"]);
            Assert.Equal("", session["CHIME_SQL_USER_PROP"]);
            Assert.Equal("", session["CHIME_SQL_PW_PROP"]);
            Assert.Equal("Chime", session["SQL_INITAL_CAT_PROP"]);
        }

        [Fact]
        public void EmptyOrMissingValuesGiveDefaults()
        {
            // The o365 server URL is present but empty, azureinstall and adv_db_opt are absent,
            // and the password cannot be decoded.
            Session session = Import("adpath", "LDAP://dc01/DC=contoso", "o365wc_serverurl", "", "adpassword", "not base64!");
            Assert.Equal("sipdir.online.lync.com:443", session["WC_O365_SERVER_PROP"]);
            Assert.Equal("false", session["AZURE_INSTALL_PROP"]);
            Assert.Equal("false", session["ADV_DB_OPT_PROP"]);
            // The getter returns "" for unset properties, so this cannot tell an unset property
            // from one set to "".
            Assert.Equal("", session["AD_PW_PROP"]);
            // A settings file with no entries still succeeds and leaves the AD server empty.
            Assert.Equal("", Import()["AD_SERVER_PROP"]);
            // A path not in LDAP form still yields the default catalog.
            Assert.Equal("Chime", Import("adpath", "dc01")["SQL_INITAL_CAT_PROP"]);
        }
    }
}
