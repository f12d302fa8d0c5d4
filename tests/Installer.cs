using Microsoft.Deployment.WindowsInstaller;

namespace Horizon.Recording.Agent.Registration.Tests
{
    // Plays the installer's part for a silent install; the action keeps its state in static fields.
    public static class Installer
    {
        public const string User = "installer";
        public const string Password = "Install-Pa55";

        public static Session SilentSession(string server, string thumbprint)
        {
            CustomActions.TrustedThumbPrint = "";
            CustomActions.CertAdded = false;
            CustomActions.CertRefused = false;
            CustomActions.isTemplate = false;
            CustomActions._jwt = null;
            CustomActions.IsSilent = false;

            Session session = new Session();
            session["UILevel"] = "2";
            session["SERVERADDRESSPROP"] = server;
            session["USER_NAME"] = User;
            session["USER_PASSWORD"] = Password;
            session["TRUSTEDTHUMBPRINT"] = thumbprint;
            return session;
        }
    }
}
