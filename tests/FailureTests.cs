using Microsoft.Deployment.WindowsInstaller;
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
    }
}
