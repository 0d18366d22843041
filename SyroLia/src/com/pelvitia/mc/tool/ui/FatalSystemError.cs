/*
 * Three application failures, numbered 0 to 2 in declared order.
 */
namespace com.pelvitia.mc.tool.ui
{
    /// <summary>
    /// アプリケーションのエラー (致命的画面に組み込みのメッセージを出す)
    /// </summary>
    public enum FatalSystemError
    {
        InternalError,
        IOError,
        CANNOT_READ_CONGIGURATION,
    }
}
