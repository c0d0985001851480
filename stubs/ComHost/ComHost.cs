/*
 * A plain stand-in for Windows' COM activation and the Windows Firewall, written from the
 * viewer's FirewallManager. Mono has no COM, so this host patches Type.GetTypeFromProgID and
 * Type.GetTypeFromCLSID (Lib.Harmony) to resolve the ProgIDs and CLSIDs that its own classes
 * name to those classes, holds the firewall objects with the authorized list in memory for the
 * process, and then runs the program in the same process:
 *
 *     mono ComHost.exe PATH/SDCardView.exe ARGS...
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using HarmonyLib;
using NetFwTypeLib;

namespace ComHost
{
    /// <summary>
    /// COM activation: a ProgID or CLSID named by a [ProgId] or [Guid] of a class in this assembly
    /// resolves to that class; any other goes on to Mono.
    /// </summary>
    public static class Activation
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, Type> byProgId = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Guid, Type> byClsid = new Dictionary<Guid, Type>();
        private static bool installed;

        public static void Install()
        {
            lock (sync)
            {
                if (installed)
                {
                    return;
                }
                foreach (Type t in typeof(Activation).Assembly.GetTypes())
                {
                    ProgIdAttribute progId = (ProgIdAttribute)Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute));
                    GuidAttribute clsid = (GuidAttribute)Attribute.GetCustomAttribute(t, typeof(GuidAttribute));
                    if (progId != null)
                    {
                        byProgId[progId.Value] = t;
                    }
                    if (clsid != null)
                    {
                        byClsid[new Guid(clsid.Value)] = t;
                    }
                }
                // Every public overload: on Mono they do not all go through one another.
                Harmony harmony = new Harmony("ComHost.Activation");
                foreach (MethodInfo m in typeof(Type).GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (m.Name == "GetTypeFromProgID")
                    {
                        harmony.Patch(m, new HarmonyMethod(typeof(Activation), "FromProgId"));
                    }
                    else if (m.Name == "GetTypeFromCLSID")
                    {
                        harmony.Patch(m, new HarmonyMethod(typeof(Activation), "FromClsid"));
                    }
                }
                installed = true;
            }
        }

        private static bool FromProgId(string __0, ref Type __result)
        {
            return __0 == null || !byProgId.TryGetValue(__0, out __result);
        }

        private static bool FromClsid(Guid __0, ref Type __result)
        {
            return !byClsid.TryGetValue(__0, out __result);
        }
    }

    [ProgId("HNetCfg.FwMgr")]
    [Guid("304CE942-6E39-40D8-943A-B913C40C9CD4")]
    class FwMgr : INetFwMgr
    {
        public INetFwPolicy LocalPolicy
        {
            get { return new FwPolicy(); }
        }
    }

    class FwPolicy : INetFwPolicy
    {
        public INetFwProfile CurrentProfile
        {
            get { return new FwProfile(); }
        }
    }

    class FwProfile : INetFwProfile
    {
        // The one profile's list, kept for the life of the process.
        private static readonly FwAuthorizedApplications applications = new FwAuthorizedApplications();

        public INetFwAuthorizedApplications AuthorizedApplications
        {
            get { return applications; }
        }
    }

    class FwAuthorizedApplications : INetFwAuthorizedApplications
    {
        private readonly Dictionary<string, INetFwAuthorizedApplication> byPath =
            new Dictionary<string, INetFwAuthorizedApplication>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An entry with the same path is replaced.
        /// </summary>
        public void Add(INetFwAuthorizedApplication app)
        {
            // COMHOST_STANDARD_USER set: the process counts as started without administrator
            // rights, which may not change the list.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("COMHOST_STANDARD_USER")))
            {
                throw new UnauthorizedAccessException("Access is denied.");
            }
            if (app == null || string.IsNullOrEmpty(app.ProcessImageFileName))
            {
                throw new ArgumentException("The parameter is incorrect.", "app");
            }
            lock (byPath)
            {
                byPath[app.ProcessImageFileName] = app;
            }
        }

        /// <summary>
        /// Throws for a path that is not listed, as the COM object does.
        /// </summary>
        public INetFwAuthorizedApplication Item(string imageFileName)
        {
            INetFwAuthorizedApplication app;
            lock (byPath)
            {
                if (imageFileName == null || !byPath.TryGetValue(imageFileName, out app))
                {
                    throw new FileNotFoundException("The system cannot find the file specified.", imageFileName);
                }
            }
            return app;
        }
    }

    [ProgId("HNetCfg.FwAuthorizedApplication")]
    [Guid("EC9846B3-2762-4A6B-A214-6ACB603462D2")]
    class FwAuthorizedApplication : INetFwAuthorizedApplication
    {
        public string Name { get; set; }
        public string ProcessImageFileName { get; set; }
        public NET_FW_IP_VERSION_ IpVersion { get; set; } = NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY;
        public NET_FW_SCOPE_ Scope { get; set; } = NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
        public string RemoteAddresses { get; set; } = "*";
        public bool Enabled { get; set; } = true;
    }

    static class Program
    {
        /// <summary>
        /// Loads the program from args[0] and runs its entry point with the remaining arguments.
        /// This project is compiled against an interfaces-only SDCardView (Interfaces/) that is not
        /// copied, so at run time that reference resolves to the one assembly loaded here and the
        /// firewall classes implement the program's own interfaces.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: mono ComHost.exe PATH/SDCardView.exe ARGS...");
                return 2;
            }
            Assembly program = Assembly.LoadFrom(args[0]);
            string folder = Path.GetDirectoryName(program.Location);
            AppDomain.CurrentDomain.AssemblyResolve += delegate (object sender, ResolveEventArgs e)
            {
                // The program itself, and the libraries beside it that are loaded by name (as
                // its resources' reader is), as if it had been started on its own.
                string name = new AssemblyName(e.Name).Name;
                if (name == program.GetName().Name)
                {
                    return program;
                }
                string file = Path.Combine(folder, name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            Activation.Install();

            MethodInfo entry = program.EntryPoint;
            string[] rest = new string[args.Length - 1];
            Array.Copy(args, 1, rest, 0, rest.Length);
            object ret;
            try
            {
                ret = entry.Invoke(null, entry.GetParameters().Length == 0 ? null : new object[] { rest });
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
            return ret is int ? (int)ret : Environment.ExitCode;
        }
    }
}
