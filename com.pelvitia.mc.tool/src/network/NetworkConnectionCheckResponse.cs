using com.pelvitia.mc.tool.common;
using System.Xml.Serialization;

namespace com.pelvitia.mc.tool.network
{
    /// <summary>
    /// NetworkConnection Check レスポンスデータ
    /// </summary>
    public class NetworkConnectionCheckResponse : BaseResponse
    {
        /// <summary>
        /// NAT種別
        /// </summary>
        public int NATType { get; set; }

    }
}
