/*
 * Appends timestamped, tab-separated lines to a log file named after the assembly with its
 * extension changed to .log, in the same folder. The three public methods differ only in the level
 * tag they pass to Write, which builds one whole line and appends it while holding one static
 * lock, so threads of this process write their lines one at a time.
 */
using System;
using System.IO;

namespace Jalbevio.Common
{
    /// <summary>
    /// ログ出力（実行ファイルと同じ場所の「実行ファイル名.log」に追記する）
    /// </summary>
    public static class Logger
    {
        private static readonly object lockObject = new object();
        private static readonly string logPath = Path.ChangeExtension(typeof(Logger).Assembly.Location, ".log");

        /// <summary>
        /// 情報ログ
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="detail">詳細（nullの場合は出力しない）</param>
        public static void WriteInformation(string message, object detail)
        {
            Write("INFO", message, detail);
        }

        /// <summary>
        /// エラーログ
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="detail">詳細（nullの場合は出力しない）</param>
        public static void WriteError(string message, object detail)
        {
            Write("ERROR", message, detail);
        }

        /// <summary>
        /// システムログ
        /// </summary>
        /// <param name="message">メッセージ</param>
        public static void WriteSystem(string message)
        {
            Write("SYSTEM", message, null);
        }

        private static void Write(string level, string message, object detail)
        {
            // Fields are the local time to the millisecond, the level and the message. The
            // detail's ToString text is added only when detail is non-null, so a null detail
            // leaves no trailing tab.
            string line = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "\t" + level + "\t" + message
                + (detail != null ? "\t" + detail : "") + Environment.NewLine;

            //複数のスレッドから呼ばれるため排他する
            lock (lockObject)
            {
                File.AppendAllText(logPath, line);
            }
        }
    }
}
