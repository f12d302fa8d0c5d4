using Horizon.Recording.Common.Types;
using Microsoft.Deployment.WindowsInstaller;
using RestSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Horizon.Recording.Agent.Registration.Tests
{
    public class FailureTests
    {
        [Theory]
        [InlineData("http://127.0.0.1:8443")]
        [InlineData("not an address")]
        public void SilentInstallRefusesAnAddressThatIsNotHttps(string address)
        {
            Session session = Installer.SilentSession(address, "");

            Assert.Equal(ActionResult.Failure, CustomActions.RegisterMachine(session));
            Assert.Equal("", session["CONNECTSUCCESSFUL"]);
        }

        [Fact]
        public void SilentInstallFailsWhenNoServerAnswers()
        {
            Session session = Installer.SilentSession(RecordingServer.FreeAddress(), "");

            Assert.Equal(ActionResult.Failure, CustomActions.RegisterMachine(session));
            Assert.Equal("", session["CONNECTSUCCESSFUL"]);
            Assert.Equal("", session["MACHINEINSTALLCONFIG"]);
        }

        [Fact]
        public void SilentInstallFailsWithAWrongPassword()
        {
            using (RecordingServer server = new RecordingServer())
            {
                Session session = Installer.SilentSession(server.Address, server.Thumbprint);
                session["USER_PASSWORD"] = "wrong";

                Assert.Equal(ActionResult.Failure, CustomActions.RegisterMachine(session));
                Assert.Null(CustomActions._jwt);
                Assert.Equal("", session["CONNECTSUCCESSFUL"]);
                Assert.Equal("", session["MACHINEINSTALLCONFIG"]);
            }
        }

        [Fact]
        public void RegistrationIsRefusedForATokenTheServerNeverIssued()
        {
            using (RecordingServer server = new RecordingServer())
            {
                CustomActions._session = Installer.SilentSession(server.Address, server.Thumbprint);
                CustomActions.TrustedThumbPrint = server.Thumbprint;
                CustomActions.InvalidCertificateHandler();
                CustomActions._jwt = new UserToken { jwt = "never-issued" };

                Assert.False(CustomActions.RegisterMachineWithServer(new RestClient(server.Address)));
                Assert.Equal("", CustomActions._session["CONNECTSUCCESSFUL"]);
                Assert.Equal("", CustomActions._session["MACHINEINSTALLCONFIG"]);
            }
        }
    }
}
