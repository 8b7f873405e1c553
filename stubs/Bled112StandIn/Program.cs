// Bled112StandIn：BLED112 ドングルとモバイル端末の代わりをするスタンドイン（stubs）。
// ポートの反対側で BGAPI のコマンドに応答し、標準入力の1行ごとに端末側の操作（接続、データ送信、切断など）を行う。
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Bled112StandIn
{
    class Program
    {
        //モバイル端末のCharacteristic UUID（BLE112Classが検索するもの）
        private static readonly byte[] CHARACTERISTIC_UUID = new byte[] { 0xd3, 0x93, 0xa8, 0x0c, 0xf3, 0x86, 0x77, 0x8b, 0xe6, 0x11, 0xa5, 0x6d, 0xbc, 0xad, 0x7f, 0xd9 };
        private const byte CHARACTERISTIC_HANDLE = 0x12;
        private const byte CCC_HANDLE = 0x13;

        private static FileStream output;
        private static Timer softTimer;
        private static string loginId = "";
        private static ManualResetEvent timerStarted = new ManualResetEvent(false);
        private static ManualResetEvent loginRead = new ManualResetEvent(false);

        /// <summary>
        /// 使い方：Bled112StandIn.exe デバイスファイルのパス　（標準入力：1行に1操作）
        /// </summary>
        static void Main(string[] args)
        {
            FileStream input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            output = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            new Thread(() => ReadCommands(input)) { IsBackground = true }.Start();

            StreamReader actions = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
            string line;
            while ((line = actions.ReadLine()) != null)
            {
                string action = line.Split(' ')[0];
                string arg = line.Length > action.Length ? line.Substring(action.Length + 1) : "";
                switch (action)
                {
                    case "connect":
                        //ドングルが動き出してから接続し、最初のread_longに応答するまで待つ
                        timerStarted.WaitOne();
                        loginId = arg;
                        loginRead.Reset();
                        //connection, flags(接続済み|接続完了), address, address_type, conn_interval, timeout, latency, bonding
                        Send(0x80, 3, 0, new byte[] { 0, 0x05, 1, 2, 3, 4, 5, 6, 0, 40, 0, 100, 0, 0, 0, 0xff });
                        loginRead.WaitOne();
                        break;
                    case "data":
                        SendValue(Encoding.UTF8.GetBytes(arg), true);
                        break;
                    case "file":
                        SendValue(File.ReadAllBytes(arg), true);
                        break;
                    case "end":
                        SendValue(Encoding.ASCII.GetBytes(arg), false);
                        break;
                    case "update":
                        //接続パラメータの変更：flags(接続済み|パラメータ変更)
                        Send(0x80, 3, 0, new byte[] { 0, 0x09, 1, 2, 3, 4, 5, 6, 0, 24, 0, 100, 0, 0, 0, 0xff });
                        break;
                    case "drop":
                        //connection, reason
                        Send(0x80, 3, 4, new byte[] { 0, 0x13, 0x02 });
                        break;
                    case "unplug":
                        softTimer.Dispose();
                        break;
                }
            }
        }

        /// <summary>
        /// ドングルとしてコマンドを受信して応答する
        /// </summary>
        private static void ReadCommands(FileStream input)
        {
            try
            {
                while (true)
                {
                    byte[] header = ReadBytes(input, 4);
                    byte[] p = ReadBytes(input, ((header[0] & 0x07) << 8) | header[1]);
                    byte cls = header[2], id = header[3];
                    Console.WriteLine("command class={0} id={1} payload={2}", cls, id, BitConverter.ToString(p));

                    switch ((cls << 8) | id)
                    {
                        case 0x0000:   //system_reset：応答なし
                            break;
                        case 0x0609:   //gap_set_adv_data：31バイトを超えるデータは拒否する
                            Send(0, cls, id, Result(p[1] > 31 ? 0x0180 : 0));
                            break;
                        case 0x0701:   //hardware_set_soft_timer：time / 32768 秒ごとにイベント
                            // Unlike the BGAPI command, the single_shot byte after the handle is
                            // ignored here, so the timer always repeats. A time of 0 does not
                            // remove a timer either: a Timer with due time and period 0 fires once
                            // at once.
                            int period = (int)(BitConverter.ToUInt32(p, 0) * 1000L / 32768);
                            byte handle = p[4];
                            softTimer = new Timer(state =>
                            {
                                Send(0x80, 7, 1, new byte[] { handle });
                                timerStarted.Set();
                            }, null, period, period);
                            Send(0, cls, id, Result(0));
                            break;
                        case 0x070c:   //hardware_set_txpower：空の応答
                            Send(0, cls, id, new byte[0]);
                            break;
                        case 0x0401:   //attclient_read_by_group_type：サービスを1件
                            Send(0, cls, id, AttResult(p));
                            Send(0x80, 4, 2, new byte[] { p[0], 0x10, 0x00, 0x20, 0x00, 2, 0x00, 0x28 });
                            Completed(p);
                            break;
                        case 0x0403:   //attclient_find_information：CharacteristicとそのDescriptor
                            Send(0, cls, id, AttResult(p));
                            Send(0x80, 4, 4, new byte[] { p[0], CHARACTERISTIC_HANDLE, 0x00, 16 }.Concat(CHARACTERISTIC_UUID).ToArray());
                            Send(0x80, 4, 4, new byte[] { p[0], CCC_HANDLE, 0x00, 2, 0x02, 0x29 });
                            Completed(p);
                            break;
                        case 0x0405:   //attclient_attribute_write
                            Send(0, cls, id, AttResult(p));
                            Completed(p);
                            break;
                        case 0x0408:   //attclient_read_long：ログインID
                            Send(0, cls, id, AttResult(p));
                            SendValue(Encoding.UTF8.GetBytes(loginId), true);
                            Completed(p);
                            loginRead.Set();
                            break;
                        // Any command not listed, not only these two, gets a two-byte success
                        // result and nothing else, whereas a real dongle answers each command with
                        // that command's own response.
                        default:   //gap_set_adv_parameters, gap_set_mode
                            Send(0, cls, id, Result(0));
                            break;
                    }
                }
            }
            catch (EndOfStreamException)
            {
            }
        }

        private static byte[] ReadBytes(FileStream input, int count)
        {
            byte[] buf = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = input.Read(buf, read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return buf;
        }

        private static byte[] Result(int result)
        {
            return new byte[] { (byte)result, (byte)(result >> 8) };
        }

        //attclientの応答：connection, result
        private static byte[] AttResult(byte[] command)
        {
            return new byte[] { command[0], 0, 0 };
        }

        //procedure_completed：connection, result, コマンドの先頭のハンドル
        private static void Completed(byte[] command)
        {
            Send(0x80, 4, 1, new byte[] { command[0], 0, 0, command[1], command[2] });
        }

        /// <summary>
        /// モバイル端末からの値を20バイトずつattribute_valueで送る
        /// </summary>
        /// <param name="invert">true：ビット反転する</param>
        private static void SendValue(byte[] data, bool invert)
        {
            for (int i = 0; i < data.Length; i += 20)
            {
                byte[] value = data.Skip(i).Take(20).Select(b => invert ? (byte)~b : b).ToArray();
                //connection, atthandle, type, value
                Send(0x80, 4, 5, new byte[] { 0, CHARACTERISTIC_HANDLE, 0x00, 1, (byte)value.Length }.Concat(value).ToArray());
            }
        }

        /// <summary>
        /// パケットを1件送る（type：0x80＝イベント、0＝応答）
        /// </summary>
        private static void Send(int type, int cls, int id, byte[] payload)
        {
            byte[] packet = new byte[] { (byte)(type | (payload.Length >> 8)), (byte)payload.Length, (byte)cls, (byte)id }.Concat(payload).ToArray();
            lock (output)
            {
                output.Write(packet, 0, packet.Length);
                output.Flush();
            }
        }
    }
}
