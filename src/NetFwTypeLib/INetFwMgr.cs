/*
 * Declares the COM interface of the Windows Firewall manager, the object created from
 * HNetCfg.FwMgr, with the one member this program reads: its local policy.
 */
namespace NetFwTypeLib {
    using System;
    using System.Runtime.InteropServices;


    /// <summary>
    /// The type library information are generated from the NetFwPublicTypeLib Type Library .
    /// </summary>
    [Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2")]
    [ComImport()]
    [TypeIdentifier()]
    public interface INetFwMgr {

        INetFwPolicy LocalPolicy {
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
