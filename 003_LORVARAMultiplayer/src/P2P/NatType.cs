namespace LORVARA.Multiplayer.P2P;

/// <summary>
/// P2P 链路用到的 NAT 类型。
/// </summary>
public enum NatType
{
    /// <summary>
    /// Unknown is the zero value, so an unset NatType reads as Unknown.
    /// </summary>
    Unknown,
    FullCone,
    Restricted,
    PortRestricted,
    Symmetric,
}
