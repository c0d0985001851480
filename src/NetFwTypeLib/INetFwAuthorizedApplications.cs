/*
 * Declares the COM interface of a profile's authorized-application list, with the members this
 * program calls: adding an entry and looking one up by its executable's path.
 */
namespace NetFwTypeLib {
    using System;
    using System.Runtime.InteropServices;


    /// <summary>
    /// The type library information are generated from the NetFwPublicTypeLib Type Library .
    /// </summary>
    [Guid("644EFD52-CCF9-486C-97A2-39F352570B30")]
    [ComImport()]
    [TypeIdentifier()]
    public interface INetFwAuthorizedApplications {

        [DispId(2)]
        void Add([In()] [MarshalAs(UnmanagedType.Interface)] INetFwAuthorizedApplication app);

        /// <summary>
        /// Fails, rather than returning null, when no entry has that path.
        /// </summary>
        [DispId(4)]
        [return: MarshalAs(UnmanagedType.Interface)]
        INetFwAuthorizedApplication Item([In()] [MarshalAs(UnmanagedType.BStr)] string imageFileName);
    }
}
