namespace com.pelvitia.mc.tool.common
{
    /// <summary>
    /// レスポンスデータ共通部
    /// </summary>
    public class BaseResponse
    {
        /// <summary>
        /// 結果コード(0:正常)
        /// </summary>
        public int ResultCode { get; set; }
    }
}
