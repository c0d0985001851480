/*
 * The Windows Firewall's IP versions: which protocol versions an exception applies to.
 */
namespace NetFwTypeLib {
    /// <summary>
    /// The type library information are generated from the NetFwPublicTypeLib Type Library .
    /// </summary>
    public enum NET_FW_IP_VERSION_ {
        NET_FW_IP_VERSION_V4 = 0,
        NET_FW_IP_VERSION_V6 = 1,
        NET_FW_IP_VERSION_ANY = 2,
        NET_FW_IP_VERSION_MAX = 3,
    }
}
