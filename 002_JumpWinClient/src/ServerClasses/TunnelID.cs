/*
 * Tunnel kinds a server contact advertises, stored as strings when serialized.
 */
namespace JumpWinClient.ServerClasses
{
    public enum TunnelID
    {
        RDP = 0,
        VNC = 1,
        VNC_TLS = 2,
        /// <summary>
        /// Any unrecognized tunnel string maps here; it serializes as an empty string.
        /// </summary>
        ERROR = 3
    }
}
