/*
 * Exception that carries a FatalCheckError value, so a catch block can read the cause from Reason
 * instead of parsing a message.
 */
using System;

namespace com.pelvitia.mc.tool.ui
{
    /// <summary>
    /// 背景ファイルHW検査ダイアログ用判定不能エラー
    /// </summary>
    /// <version>2.10.0&\2150&2016/11/18&ファイル：背景ファイル件名不正。&チェックリスト_NO97</version>
    /// <version>2.10.0&\2380&2016/12/05&ファイル：背景ファイル件名不正。&チェックリスト_NO97</version>
    public class FatalCheckException : Exception
    {
        /// <summary>
        /// Get-only and assigned only by the constructor, so it cannot change after construction.
        /// </summary>
        public FatalCheckError Reason { get; }

        public FatalCheckException(FatalCheckError e)
        {
            Reason = e;
        }
    }
}
