/*
 * Adds and checks Windows Firewall permissions for a program path through the NetFwTypeLib COM
 * interfaces, which are created by ProgID at run time. FirewallManagerOld works on the
 * authorized-applications list of the current profile from HNetCfg.FwMgr. FirewallManager works on
 * named rules from HNetCfg.FwPolicy2. In each class, GetProgramStatus reports whether a path is
 * absent, present but disabled, or enabled. AuthorizeProgram adds an enabled allow entry and
 * reports failure as false instead of throwing.
 */
using System;
using System.Collections.Generic;
using NetFwTypeLib;
using System.Diagnostics;

namespace SDCardView
{
    class FirewallManagerOld
    {
        public enum AuthAppStatus
        {
            NotListed = 0,
            ListedButDisabled = 1,
            Enabled = 2
        }

        public static INetFwMgr WinFirewallManager()
        {
            Type objectType = Type.GetTypeFromProgID("HNetCfg.FwMgr", false);

            // The as cast yields null when the created object doesn't implement INetFwMgr.
            return System.Activator.CreateInstance(objectType) as INetFwMgr;
        }

        public static AuthAppStatus GetProgramStatus(string path)
        {
            INetFwMgr manager = WinFirewallManager();
            INetFwAuthorizedApplication app = null;
            try
            {
                Trace.WriteLine("List of authorized apps:");
                foreach (INetFwAuthorizedApplication a in manager.LocalPolicy.CurrentProfile.AuthorizedApplications)
                {
                    Trace.WriteLine(a.ProcessImageFileName);
                }

                // Item throws when path isn't in the list; the empty catch turns that, and any
                // other failure in this block, into NotListed.
                app = manager.LocalPolicy.CurrentProfile.AuthorizedApplications.Item(path);
            }
            catch(Exception)
            {
                //This means that the program is not listed
            }

            if (app == null)
            {
                return AuthAppStatus.NotListed;
            }
            if (!app.Enabled)
            {
                return AuthAppStatus.ListedButDisabled;
            }
            return AuthAppStatus.Enabled;
        }


        public static bool AuthorizeProgram(string title, string path, NetFwTypeLib.NET_FW_SCOPE_ scope, NET_FW_IP_VERSION_ ipver)
        {
            Type program = Type.GetTypeFromProgID("HNetCfg.FwAuthorizedApplication");
            // A new, detached authorized-application entry; it takes effect only once it is added
            // to the current profile below.
            INetFwAuthorizedApplication app = Activator.CreateInstance(program) as INetFwAuthorizedApplication;

            app.Name = title;
            app.ProcessImageFileName = path;
            app.Scope = scope;
            app.IpVersion = ipver;
            app.Enabled = true;
            INetFwMgr manager = WinFirewallManager();
            try
            {
                INetFwAuthorizedApplications applications = manager.LocalPolicy.CurrentProfile.AuthorizedApplications;
                applications.Add(app);
                
                //Sometimes it doesn't add:
                INetFwAuthorizedApplication fwApp = applications.Item(app.ProcessImageFileName);
                // The entry is read back by path, so success means Item found it after Add; an
                // exception from Add or the lookup is traced and returns false.
                if (fwApp == null)
                {
                    return false;
                }
            }
            catch(Exception e)
            {
                Trace.Write(e.Message);
                return false;
            }
            return true;
        }
    }

    class FirewallManager
    {
        public enum AuthAppStatus
        {
            NotListed = 0,
            ListedButDisabled = 1,
            Enabled = 2
        }

        public static NetFwTypeLib.INetFwPolicy2 GetFwPolicy2()
        {
            var comPolicyType = System.Type.GetTypeFromProgID("HNetCfg.FwPolicy2", false);
            return System.Activator.CreateInstance(comPolicyType) as NetFwTypeLib.INetFwPolicy2;
        }

        public static AuthAppStatus GetProgramStatus(string path)
        {
            var firewallPolicy = GetFwPolicy2();
            // The first rule whose ApplicationName equals path exactly (case-sensitive string
            // equality) decides the status, even if later rules for the same path differ.
            foreach (NetFwTypeLib.INetFwRule r in firewallPolicy.Rules)
            {
                if (r.ApplicationName == path)
                {
                    return r.Enabled ? AuthAppStatus.Enabled : AuthAppStatus.ListedButDisabled;
                }
            }
            return AuthAppStatus.NotListed;
        }


        public static bool AuthorizeProgram(string name, string description, string path)
        {
            INetFwPolicy2 firewallPolicy = GetFwPolicy2();

            //This line gets the firewall profile that's presently loaded (Public, Private, Etc)
            int allProfiles = firewallPolicy.CurrentProfileTypes;

            //ALL profiles.
            allProfiles |= 7;

            Type profile = Type.GetTypeFromProgID("HNetCfg.FWRule", false);
            INetFwRule rule = Activator.CreateInstance(profile) as INetFwRule;
            rule.Name = name;
            rule.Description = description;
            rule.ApplicationName = path;
            // Any protocol and the allow action mean the program's traffic is not limited by port
            // or protocol.
            rule.Protocol = (int)NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_ANY;
            // 7 is the OR of the domain (1), private (2) and public (4) profile bits, so the rule
            // covers every profile whatever CurrentProfileTypes returned.
            rule.Profiles = allProfiles;
            rule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
            rule.Enabled = true;

            try
            {
                firewallPolicy.Rules.Remove(name);  //This removes the rule if it exists, OK if it doesn't.
                // Changing rules needs administrator rights; without them Remove or Add throws
                // UnauthorizedAccessException, which returns false without a trace.
                firewallPolicy.Rules.Add(rule);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception e)
            {
                Trace.WriteLine("AuthorizeProgram - unexpected exception: " + e.Message);
                return false;
            }
            return true;
        }

    }
}
