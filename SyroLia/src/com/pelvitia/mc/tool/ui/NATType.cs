namespace com.pelvitia.mc.tool.ui
{
    /// <summary>
    /// STUN チェックの結果 (NATType.txt の NATType の値)
    /// </summary>
    public enum NATType
    {
        NOTHING,
        FULL,
        LIMITATION,
        PORT_LIMITATION,
        SYMMETRIC,
        UNKNOWN,
    }
}
