using com.pelvitia.mc.tool.common;
using System.Xml.Serialization;

namespace com.pelvitia.mc.tool.remote
{
    /// <summary>
    /// Remote WakeUp Check レスポンスデータ
    /// </summary>
    public class RemoteWakeUpCheckResponse : BaseResponse
    {
        /// <summary>
        /// NAT種別
        /// </summary>
        public int NATType { get; set; }
    }
}
