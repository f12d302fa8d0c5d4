using Microsoft.Deployment.WindowsInstaller;
using System;

namespace Horizon.Recording.Agent.Registration.Example
{
    // Plays Windows Installer's part: fills the session with the installer's texts and the
    // PROPERTY=value arguments, as msiexec takes them, then runs the custom action.
    public static class Program
    {
        public static int Main(string[] args)
        {
            Session session = new Session();
            session["CA_CONNECTION_FAILURE_TITLE"] = "Connection failed";
            session["CA_CONNECTION_FAILURE_MESSAGE"] = "The recording server could not be reached.";
            session["CA_URL_INVALID_MESSAGE"] = "{0} is not a valid address. Use an https:// address.";
            session["CA_UNSPECIFIED_FAILURE_MESSAGE"] = "An unexpected error occurred: {0}";
            session["CA_AUTHENTICATION_FAILURE_TITLE"] = "Logon failed";
            session["CA_AUTHENTICATION_FAILURE_MESSAGE"] = "The user name or password is wrong.";
            session["CA_REGISTRATION_FAILURE_TITLE"] = "Registration failed";
            session["CA_REGISTRATION_FAILURE_MESSAGE"] = "The recording server did not register this machine.";
            session["CA_UNTRUSTED_CERT_TITLE"] = "Untrusted certificate";
            session["CA_UNTRUSTED_CERT_MESSAGE"] = "The server's certificate is not trusted.{0}Thumbprint: {1}{0}Issuer: {2}{0}Subject: {3}{0}Trust it?";

            foreach (string argument in args)
            {
                int equals = argument.IndexOf('=');
                session[argument.Substring(0, equals)] = argument.Substring(equals + 1);
            }

            ActionResult result = CustomActions.RegisterMachine(session);

            Console.WriteLine("Result: {0}", result);
            foreach (string property in new[] { "CONNECTSUCCESSFUL", "MACHINEINSTALLCONFIG", "TRUSTEDTHUMBPRINT" })
            {
                Console.WriteLine("{0}={1}", property, session[property]);
            }
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
