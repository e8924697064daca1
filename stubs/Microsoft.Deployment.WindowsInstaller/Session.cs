// Stand-in for the part of WiX DTF's Microsoft.Deployment.WindowsInstaller that SettingsImporter calls.
// Windows Installer, the host that creates the session and calls custom actions, does not run here:
// this Session keeps its properties in memory and writes log messages and set properties to standard output.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        /// <summary>
        /// Only Success here; DTF's ActionResult also has Failure and other results.
        /// </summary>
        Success
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public string this[string property]
        {
            get
            {
                string value;
                return properties.TryGetValue(property, out value) ? value : "";
            }
            set
            {
                properties[property] = value ?? "";
                Console.WriteLine("PROPERTY CHANGE: " + property + " = '" + properties[property] + "'");
            }
        }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }
}
