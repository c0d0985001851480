/*
 * Reads and adds entries in the Windows Firewall authorized-applications list through its COM
 * interfaces, always on the current profile of the local policy. Each call creates a fresh manager
 * object, and applications are matched by executable path.
 */
using System;
using NetFwTypeLib;

namespace SDCardView
{
    class FirewallManager
    {
        public enum AuthAppStatus
        {
            NotListed,
            ListedButDisabled,
            Enabled
        }

        public static INetFwMgr WinFirewallManager()
        {
            Type t = Type.GetTypeFromCLSID(new Guid("{304CE942-6E39-40D8-943A-B913C40C9CD4}"));
            return Activator.CreateInstance(t) as INetFwMgr;
        }

        /// <summary>
        /// Any exception from the lookup is swallowed and leaves app null, so a failed lookup
        /// reports NotListed just like an absent entry.
        /// </summary>
        public static AuthAppStatus GetProgramStatus(string path)
        {
            INetFwMgr mgr = WinFirewallManager();
            INetFwAuthorizedApplication app = null;
            try
            {
                app = mgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Item(path);
            }
            catch (Exception) { }
            if (app == null)
            {
                return AuthAppStatus.NotListed;
            }
            if (app.Enabled == false)
            {
                return AuthAppStatus.ListedButDisabled;
            }
            return AuthAppStatus.Enabled;
        }

        /// <summary>
        /// Object creation and property setup sit outside the try, so failures there reach the
        /// caller. After Add, the entry is read back by path, and only a found entry yields true.
        /// An exception in that part is traced and gives false.
        /// </summary>
        public static bool AuthorizeProgram(string title, string path, NET_FW_SCOPE_ scope, NET_FW_IP_VERSION_ ipver)
        {
            Type t = Type.GetTypeFromProgID("HNetCfg.FwAuthorizedApplication");
            INetFwAuthorizedApplication app = Activator.CreateInstance(t) as INetFwAuthorizedApplication;
            app.Name = title;
            app.ProcessImageFileName = path;
            app.Scope = scope;
            app.IpVersion = ipver;
            app.Enabled = true;
            INetFwMgr mgr = WinFirewallManager();
            try
            {
                INetFwAuthorizedApplications apps = mgr.LocalPolicy.CurrentProfile.AuthorizedApplications;
                apps.Add(app);
                INetFwAuthorizedApplication fwApp = apps.Item(app.ProcessImageFileName);
                if (fwApp == null)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.Write(ex.Message);
                return false;
            }
            return true;
        }
    }
}
