// Stand-in for Windows Installer's Microsoft.Deployment.WindowsInstaller API: the real assembly
// wraps msi.dll, the installer itself, which these machines lack. Only the members the custom
// action calls; the caller plays the installer's part by filling the session's properties.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        // A property never set reads as an empty string, as in Windows Installer.
        public string this[string property]
        {
            get { return _properties.TryGetValue(property, out string value) ? value : ""; }
            set { _properties[property] = value; }
        }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }

        public void Log(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        // Replaces each [PROPERTY] reference with the property's value.
        public string Format(string format)
        {
            return Regex.Replace(format, @"\[([^\[\]]+)\]", m => this[m.Groups[1].Value]);
        }
    }
}
