/*
 * Declares the COM interface of a Windows Firewall profile, with the one member this program
 * reads: the profile's list of authorized applications.
 */
namespace NetFwTypeLib {
    using System;
    using System.Runtime.InteropServices;


    /// <summary>
    /// The type library information are generated from the NetFwPublicTypeLib Type Library .
    /// </summary>
    [Guid("174A0DDA-E9F9-449D-993B-21AB667CA456")]
    [ComImport()]
    [TypeIdentifier()]
    public interface INetFwProfile {

        INetFwAuthorizedApplications AuthorizedApplications {
            [DispId(10)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
