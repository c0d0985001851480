using System;
using NetFwTypeLib;
using Xunit;

namespace SDCardView.Tests
{
    public class FirewallTests
    {
        [Fact]
        public void ProgramIsAuthorizedOnItsFirstLaunch()
        {
            ComHost.Activation.Install();
            string path = "/opt/" + Guid.NewGuid().ToString() + "/SDCardView.exe";

            Assert.Equal(FirewallManager.AuthAppStatus.NotListed, FirewallManager.GetProgramStatus(path));
            Assert.True(FirewallManager.AuthorizeProgram("SD Card Viewer", path, NET_FW_SCOPE_.NET_FW_SCOPE_ALL, NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY));
            Assert.Equal(FirewallManager.AuthAppStatus.Enabled, FirewallManager.GetProgramStatus(path));
        }
    }
}
