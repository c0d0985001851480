/*
 * Declares the COM interface of the Windows Firewall local policy, with the one member this
 * program reads: the profile in effect.
 */
namespace NetFwTypeLib {
    using System;
    using System.Runtime.InteropServices;


    /// <summary>
    /// The type library information are generated from the NetFwPublicTypeLib Type Library .
    /// </summary>
    [Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC")]
    [ComImport()]
    [TypeIdentifier()]
    public interface INetFwPolicy {

        INetFwProfile CurrentProfile {
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
