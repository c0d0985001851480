/*
 * The Windows Firewall's scopes: which remote addresses an exception applies to.
 */
namespace NetFwTypeLib {
    /// <summary>
    /// The type library information are generated from the NetFwPublicTypeLib Type Library .
    /// </summary>
    public enum NET_FW_SCOPE_ {
        NET_FW_SCOPE_ALL = 0,
        NET_FW_SCOPE_LOCAL_SUBNET = 1,
        NET_FW_SCOPE_CUSTOM = 2,
        NET_FW_SCOPE_MAX = 3,
    }
}
