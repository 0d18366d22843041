namespace DalraLix
{
    /// <summary>
    /// RX-WOL系のパケットタイプを定義する列挙型。
    /// </summary>
    public enum PKT_TYPE : int
    {
        /// <summary>
        /// Members after NONE count up from 1 in order. Inserting one renumbers every later member,
        /// so keep the order if these values are sent or stored.
        /// </summary>
        NONE = 0,
        RealWoWRegReq,
        RealWoWTestReq,
        RealWoWRegRes,
        RealWoWTestRes,
        RealWoWKAP,
        RealWoWWP,
    }

    /// <summary>
    /// RX-WOL系の通信プロトコルのタイプを定義する列挙型。
    /// </summary>
    public enum TLS_TYPE : byte
    {
        /// <summary>
        /// NONE is 0xFF, not 0. A zero or default value therefore matches no member.
        /// </summary>
        NONE = 0xFF,
        /// <summary>
        /// パケットタイプ
        /// </summary>
        PKT_TYPE = 0x01,
        /// <summary>
        /// コンピュータ名
        /// </summary>
        ID = 0x4D,
        /// <summary>
        /// WoLパスワード
        /// </summary>
        KEY = 0x4B,
        /// <summary>
        /// WOLポート番号
        /// </summary>
        OrgWP = 0x24,
        /// <summary>
        /// WoL側でIDを付与する場合に指定するID
        /// </summary>
        OrgID = 0x52,
        /// <summary>
        /// WoL側からのKeepAlivePacket間隔
        /// </summary>
        OrgKAP = 0x12,
    }
}
