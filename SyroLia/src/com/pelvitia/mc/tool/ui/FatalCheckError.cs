/*
 * Five reasons a check cannot go on, plus NONE; they take the values 0 to 5 in order.
 */
namespace com.pelvitia.mc.tool.ui
{
    /// <summary>
    /// チェックを続けられないエラー (致命的画面に設定ファイルのメッセージを出す)
    /// </summary>
    public enum FatalCheckError
    {
        NONE,
        NETWORK_CATEGORY_IS_NOT_PRIVATE,
        MULTIPLE_ADAPTERS_FOUND,
        ADAPTER_NOT_FOUND,
        IPV4ADDR_NOT_FOUND,
        WINDOWS_FIREWALL,
    }
}
