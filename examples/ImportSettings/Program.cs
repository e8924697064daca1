using System;
using Microsoft.Deployment.WindowsInstaller;
using SettingsImporter;

namespace ImportSettings
{
    // Plays Windows Installer's part: sets APPDIR to the first argument and calls the custom action.
    public class Program
    {
        public static void Main(string[] args)
        {
            Session session = new Session();
            // With no argument, args[0] throws IndexOutOfRangeException before the custom action
            // runs.
            session["APPDIR"] = args[0];
            Console.WriteLine(CustomActions.GetSettingsInfo(session));
        }
    }
}
