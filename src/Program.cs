/*
 * Enables visual styles and runs the main form's message loop until it closes, passing the first
 * command-line argument as the dongle port.
 */
using System;
using System.Windows.Forms;

namespace MLxReceiver
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのエントリポイント
        /// </summary>
        /// <param name="args">第1引数：ドングルのポート（省略時はCOM3）</param>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(args.Length > 0 ? args[0] : "COM3"));
        }
    }
}
