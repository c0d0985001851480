using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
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

        [Fact]
        public void StartWithoutRightsForTheExceptionEndsAtItsMessage()
        {
            ComHost.Activation.Install();
            Environment.SetEnvironmentVariable("COMHOST_STANDARD_USER", "1");
            // Nothing answers on this loopback address, so going on to the camera would show a
            // second message.
            using (ArchiveViewForm form = new ArchiveViewForm("127.0.0.19", false))
            using (Timer closer = new Timer())
            {
                int messages = 0;
                closer.Interval = 200;
                closer.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        if (open != form)
                        {
                            open.Close();
                            messages++;
                        }
                    }
                };
                closer.Start();
                try
                {
                    typeof(ArchiveViewForm).GetMethod("ArchiveViewForm_Shown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
                }
                finally
                {
                    Environment.SetEnvironmentVariable("COMHOST_STANDARD_USER", null);
                }
                Assert.Equal(1, messages);
            }
        }
    }
}
