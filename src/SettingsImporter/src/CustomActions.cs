/*
 * Copies values from an existing settings.xml in the folder named by the APPDIR property into
 * Windows Installer session properties. GetSettingsInfo, the custom action, finds the file, has
 * ReadAppSettings load its appSettings "add" entries into a dictionary, and then writes each value
 * to a named property. Stored passwords pass through DecryptPW, and the SQL connection string is
 * split into its parts through SQLConn. If the file is absent, no property is set and the action
 * still returns Success.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Security.AccessControl;
using Microsoft.Win32;
using System.Linq;
using System.Data;
using System.Xml.Linq;
using System.Net.NetworkInformation;
using System.Data.SqlClient;
using Microsoft.Deployment.WindowsInstaller;
using System.Data.SqlTypes;
using System.Collections.Specialized;

namespace SettingsImporter
{
    public class CustomActions
    {
        /// <summary>
        /// Entry point called by the installer. It reads APPDIR from the session, so that property
        /// must already hold the install folder when the action runs.
        /// </summary>
        [CustomAction]
        public static ActionResult GetSettingsInfo(Session session)
        {
            session.Log("Begin GetSettingsInfo");

            string settingsPath = System.IO.Path.Combine(session["APPDIR"], "settings.xml");

            if (File.Exists(settingsPath))
            {
                // StringDictionary keys are case-insensitive, and a key missing from the file
                // yields null. Most assignments below therefore copy null straight through.
                StringDictionary settings = ReadAppSettings(settingsPath);

                session.Log("Getting AD Info");
                String adpath = settings["adpath"] ?? "";
                string[] foundADServer = adpath.Split('/');                

                session["AD_SERVER_PROP"] = foundADServer.Length > 2 ? foundADServer[2] : "";
                session["AD_USER_PROP"] = settings["aduser"];
                session["AD_PW_PROP"] = DecryptPW(settings["adpassword"]);


                session.Log("Getting SQL Info");
                // SQLConn returns an empty builder when the key is missing, so the reads below
                // never see a null builder.
                SqlConnectionStringBuilder sqlConnection = SQLConn(settings["connectionstring"]);

                session["SQL_SERVER_PROP"] = sqlConnection.DataSource;
                // An empty or missing Initial Catalog falls back to "Chime".
                if (!String.IsNullOrEmpty(sqlConnection.InitialCatalog)) 
                {
                    session["SQL_INITAL_CAT_PROP"] = sqlConnection.InitialCatalog; 
                }
                else
                {
                    session["SQL_INITAL_CAT_PROP"] = "Chime"; 
                }

                // Integrated security chooses Windows authentication and leaves the SQL user and
                // password empty. With an empty builder it is false, so the result is SQLAuth with
                // user "" and password "".
                if (sqlConnection.IntegratedSecurity) {session["RBGAuthent_PROP"] = "WindowsAuth"; }
                else {session["RBGAuthent_PROP"] = "SQLAuth"; } 

                if (sqlConnection.IntegratedSecurity) { session["CHIME_SQL_USER_PROP"] = ""; }
                else { session["CHIME_SQL_USER_PROP"] = sqlConnection.UserID; }   

                if (sqlConnection.IntegratedSecurity) { session["CHIME_SQL_PW_PROP"] = ""; }
                else { session["CHIME_SQL_PW_PROP"] = DecryptPW(sqlConnection.Password); }                                

                session.Log("Getting Service Info");
                session["SERVICE_DOMAIN_PROP"] = settings["servicedomain"];
                session["SERVICE_USER_PROP"] = settings["serviceuser"];
                session["AUTH_SCHEME_PROP"] = settings["authscheme"];

                session.Log("Getting Engine ID");
                session["ENGINE_ID_PROP"] = settings["engineid"];

                session.Log("Getting Unique ID");
                session["UNIQUE_ID_PROP"] = settings["uniqueid"];

                session.Log("Getting On Prem web client");
                session["WC_ONPREM_URI_PROP"] = settings["wc_seekeruri"];
                session["WC_ONPREM_USER_PROP"] = settings["wc_seekerusername"];
                session["WC_ONPREM_PW_PROP"] = DecryptPW(settings["wc_seekerpw"]);
                session["WC_ONPREM_DOMAIN_PROP"] = settings["wc_seekerdomain"];
                session["WC_ONPREM_SERVER_PROP"] = settings["wc_serverurl"];


                session.Log("Getting Office 365 web client");
                session["WC_O365_URI_PROP"] = settings["o365wc_seekeruri"];
                session["WC_O365_USER_PROP"] = settings["o365wc_seekerusername"];
                session["WC_O365_PW_PROP"] = DecryptPW(settings["o365wc_seekerpw"]);
                session["WC_O365_DOMAIN_PROP"] = settings["o365wc_seekerdomain"];
                // The Office 365 server falls back to a fixed Lync Online endpoint when the
                // setting is null or empty.
                if (String.IsNullOrEmpty(settings["o365wc_serverurl"]))
                {
                    session["WC_O365_SERVER_PROP"] = "sipdir.online.lync.com:443";
                }
                else
                {
                    session["WC_O365_SERVER_PROP"] = settings["o365wc_serverurl"];
                }

                session.Log("Getting Azure AD Settings");
                if (String.IsNullOrEmpty(settings["azureinstall"]))
                {
                    session["AZURE_INSTALL_PROP"] = "false";
                }
                else
                {
                    session["AZURE_INSTALL_PROP"] = settings["azureinstall"];
                }

                session["AZURE_DOMAIN_PROP"] = settings["azuredomain"];
                session["AZURE_AD_TENANT_PROP"] = settings["azuread_tenantname"];
                session["AZURE_AD_TENANT_ID_PROP"] = settings["azuread_tenantid"];
                session["AZURE_AD_CLIENT_ID_PROP"] = settings["azuread_clientid"];
                session["AZURE_AD_CLIENT_SECRET_KEY_PROP"] = settings["azuread_clientsecret"];

                // Only a missing key gives "false" here. An empty value is copied as "", unlike
                // azureinstall above, which also treats empty as missing.
                if(settings["adv_db_opt"] != null)
                {
                    session["ADV_DB_OPT_PROP"] = settings["adv_db_opt"];
                }
                else
                {
                    session["ADV_DB_OPT_PROP"] = "false";
                }

            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Parses the file with DTD processing prohibited and no resolver, so no external entity or
        /// DTD is fetched while loading.
        /// </summary>
        private static StringDictionary ReadAppSettings(string configFile)
        {
            StringDictionary appSettings = new StringDictionary();
            try
            {
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;
                XDocument xDocument;
                using (XmlReader reader = XmlReader.Create(configFile, readerSettings))
                {
                    xDocument = XDocument.Load(reader);
                }
                // Only the first appSettings element in the document is read. All "add" elements
                // nested anywhere under it are taken.
                XElement appSettingsNode = xDocument.Descendants("appSettings").FirstOrDefault();
                if (appSettingsNode != null)
                {
                    IEnumerable<XElement> addNodes = appSettingsNode.Descendants("add");
                    foreach (XElement add in addNodes)
                    {
                        string key = add.Attribute("key").Value;
                        string value = add.Attribute("value").Value;
                        // If a key appears twice, the later value overwrites the earlier one.
                        appSettings[key] = value;
                    }
                }
            }
            catch (Exception)
            {
                System.Environment.Exit(-1);
            }

            return appSettings;
        }

        /// <summary>
        /// Reverses a Base64 encoding and reads the bytes as UTF-8. Null or malformed input throws
        /// inside the try block and yields "". An empty string decodes to "".
        /// </summary>
        private static String DecryptPW(String password)
        {
            try
            {
                byte[] data = Convert.FromBase64String(password);
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception)
            {
                return "";
            }
        }


        /// <summary>
        /// An empty or null string gives a builder with an empty DataSource and InitialCatalog and
        /// IntegratedSecurity false. A malformed string throws, and the exception is not caught
        /// here.
        /// </summary>
        private static SqlConnectionStringBuilder SQLConn(String connString)
        {
            if (string.IsNullOrEmpty(connString)) { return new SqlConnectionStringBuilder(); }

            return new SqlConnectionStringBuilder(connString);
        }

    }
}
