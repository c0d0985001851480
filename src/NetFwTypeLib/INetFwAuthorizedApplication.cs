/*
 * Declares the COM interface of a Windows Firewall authorized-application entry, so managed code
 * can read and set that entry's properties. The Guid, together with TypeIdentifier, lets this
 * declaration be treated as equivalent to the type library's interface.
 */
namespace NetFwTypeLib {
    using System;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// The type library information are generated from the NetFwPublicTypeLib Type Library .
    /// </summary>
    [Guid("B5E64FFA-C2C5-444E-A301-FB5E00018050")]
    [ComImport()]
    [TypeIdentifier()]
    public interface INetFwAuthorizedApplication {
                
        /// <summary>
        /// Strings cross as BSTR in both directions. Each DispId gives the dispatch id that
        /// late-bound callers use.
        /// </summary>
        string Name {
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;

            [DispId(1)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        
        string ProcessImageFileName {
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            
            [DispId(2)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        
        NET_FW_IP_VERSION_ IpVersion {
            [DispId(3)]
            get;

            [DispId(3)]
            [param: In()]
            set;
        }
        
        NET_FW_SCOPE_ Scope {
            [DispId(4)]
            get;

            [DispId(4)]
            [param: In()]
            set;
        }
        
        string RemoteAddresses {
            [DispId(5)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;

            [DispId(5)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        
        /// <summary>
        /// Members must keep this order, because a ComImport interface maps each accessor to a
        /// vtable slot by its declaration order.
        /// </summary>
        bool Enabled {
            [DispId(6)]
            get;

            [DispId(6)]
            [param: In()]
            set;
        }
    }
}
