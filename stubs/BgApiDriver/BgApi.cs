// BgApiDriver の代替実装（stubs）：外部ライブラリの代わりに、BLE112Class が呼ぶメンバーだけを持つ小さな BGAPI ドライバ。
// BGAPI のパケットをポート（デバイスファイル）で送受信し、イベントはドライバ自身のスレッドで HandleEvent に渡す。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace BgApiDriver
{
    /// <summary>
    /// BGAPIのエラーコード
    /// </summary>
    public enum ble_error
    {
        ble_err_invalid_param = 0x0180,
        ble_err_wrong_state = 0x0181,
        ble_err_out_of_memory = 0x0182,
        ble_err_not_implemented = 0x0183,
        ble_err_invalid_command = 0x0184,
        ble_err_timeout = 0x0185,
        ble_err_not_connected = 0x0186,
    }

    /// <summary>
    /// コマンドの応答
    /// </summary>
    public class BgApiResponse
    {
        public int result;
    }

    public class ble_msg_gap_set_adv_parameters_rsp_t : BgApiResponse
    {
    }

    public class ble_msg_gap_set_adv_data_rsp_t : BgApiResponse
    {
    }

    public class ble_msg_gap_set_mode_rsp_t : BgApiResponse
    {
    }

    /// <summary>
    /// ドングルからのイベント
    /// </summary>
    public class BgApiEvent
    {
    }

    public class ble_msg_system_protocol_error_evt_t : BgApiEvent
    {
    }

    public class ble_msg_connection_status_evt_t : BgApiEvent
    {
        public int connection;
        public int flags;
    }

    public class ble_msg_connection_raw_rx_evt_t : BgApiEvent
    {
    }

    public class ble_msg_connection_disconnected_evt_t : BgApiEvent
    {
    }

    public class ble_msg_attclient_procedure_completed_evt_t : BgApiEvent
    {
        public int connection;
        public int chrhandle;
    }

    public class ble_msg_attclient_group_found_evt_t : BgApiEvent
    {
        public int start;
        public int end;
        public byte[] uuid;
    }

    public class ble_msg_attclient_find_information_found_evt_t : BgApiEvent
    {
        public int chrhandle;
        public byte[] uuid;
    }

    public class ble_msg_attclient_attribute_value_evt_t : BgApiEvent
    {
        public byte[] value;
    }

    public class ble_msg_hardware_io_port_status_evt_t : BgApiEvent
    {
        public int state;
    }

    public class ble_msg_hardware_soft_timer_evt_t : BgApiEvent
    {
    }

    /// <summary>
    /// BGAPIドライバ
    /// </summary>
    public class BgApi
    {
        protected Dictionary<ble_error, string> m_ble_error2string = new Dictionary<ble_error, string>
        {
            { ble_error.ble_err_invalid_param, "invalid parameter" },
            { ble_error.ble_err_wrong_state, "device in wrong state" },
            { ble_error.ble_err_out_of_memory, "out of memory" },
            { ble_error.ble_err_not_implemented, "feature not implemented" },
            { ble_error.ble_err_invalid_command, "command not recognized" },
            { ble_error.ble_err_timeout, "timeout" },
            { ble_error.ble_err_not_connected, "not connected" },
        };

        private string comPort;
        private int blesleeptime;
        private FileStream input;
        private FileStream output;
        private readonly object commandLock = new object();
        private BlockingCollection<byte[]> responses;
        private BlockingCollection<BgApiEvent> events;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="comPort">ポート（デバイスファイルのパス）</param>
        /// <param name="blesleeptime">コマンド送信後の待ち時間（ms）</param>
        public BgApi(string comPort, int blesleeptime)
        {
            this.comPort = comPort;
            this.blesleeptime = blesleeptime;
        }

        /// <summary>
        /// ポートを開き、受信スレッドとイベントスレッドを開始する
        /// </summary>
        /// <param name="reset">true：先にドングルをリセットする</param>
        public void Open(bool reset)
        {
            input = new FileStream(comPort, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            output = new FileStream(comPort, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            responses = new BlockingCollection<byte[]>();
            events = new BlockingCollection<BgApiEvent>();
            if (reset)
            {
                ble_cmd_system_reset(0);
            }
            new Thread(ReadLoop) { IsBackground = true }.Start();
            new Thread(EventLoop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// ポートを閉じ、スレッドを終了させる（何度呼んでもよい）
        /// </summary>
        public void Close()
        {
            try
            {
                events.CompleteAdding();
                responses.CompleteAdding();
                input.Dispose();
                output.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// イベント受信時の処理（受信順に1件ずつ、イベントスレッドで呼ばれる）
        /// </summary>
        protected virtual void HandleEvent(BgApiEvent evt)
        {
        }

        #region "commands"

        public BgApiResponse ble_cmd_system_reset(int boot_in_dfu)
        {
            return Command<BgApiResponse>(0, 0, -1, (byte)boot_in_dfu);
        }

        public ble_msg_gap_set_mode_rsp_t ble_cmd_gap_set_mode(int discover, int connect)
        {
            return Command<ble_msg_gap_set_mode_rsp_t>(6, 1, 0, (byte)discover, (byte)connect);
        }

        public ble_msg_gap_set_adv_parameters_rsp_t ble_cmd_gap_set_adv_parameters(int adv_interval_min, int adv_interval_max, int adv_channels)
        {
            return Command<ble_msg_gap_set_adv_parameters_rsp_t>(6, 8, 0,
                (byte)adv_interval_min, (byte)(adv_interval_min >> 8), (byte)adv_interval_max, (byte)(adv_interval_max >> 8), (byte)adv_channels);
        }

        public ble_msg_gap_set_adv_data_rsp_t ble_cmd_gap_set_adv_data(int scan_rsp, byte[] adv_data)
        {
            return Command<ble_msg_gap_set_adv_data_rsp_t>(6, 9, 0, new byte[] { (byte)scan_rsp, (byte)adv_data.Length }.Concat(adv_data).ToArray());
        }

        public BgApiResponse ble_cmd_hardware_set_soft_timer(int time, int handle, int single_shot)
        {
            return Command<BgApiResponse>(7, 1, 0, (byte)time, (byte)(time >> 8), (byte)(time >> 16), (byte)(time >> 24), (byte)handle, (byte)single_shot);
        }

        public BgApiResponse ble_cmd_hardware_set_txpower(int power)
        {
            return Command<BgApiResponse>(7, 12, 0, (byte)power);
        }

        public BgApiResponse ble_cmd_attclient_read_by_group_type(int connection, int start, int end, byte[] uuid)
        {
            return Command<BgApiResponse>(4, 1, 1,
                new byte[] { (byte)connection, (byte)start, (byte)(start >> 8), (byte)end, (byte)(end >> 8), (byte)uuid.Length }.Concat(uuid).ToArray());
        }

        public BgApiResponse ble_cmd_attclient_find_information(int connection, int start, int end)
        {
            return Command<BgApiResponse>(4, 3, 1, (byte)connection, (byte)start, (byte)(start >> 8), (byte)end, (byte)(end >> 8));
        }

        public BgApiResponse ble_cmd_attclient_attribute_write(int connection, int atthandle, byte[] data)
        {
            return Command<BgApiResponse>(4, 5, 1,
                new byte[] { (byte)connection, (byte)atthandle, (byte)(atthandle >> 8), (byte)data.Length }.Concat(data).ToArray());
        }

        public BgApiResponse ble_cmd_attclient_read_long(int connection, int chrhandle)
        {
            return Command<BgApiResponse>(4, 8, 1, (byte)connection, (byte)chrhandle, (byte)(chrhandle >> 8));
        }

        #endregion

        /// <summary>
        /// コマンドを1件送信し、応答を待つ（同時に1件のみ）
        /// </summary>
        /// <param name="resultAt">応答のresultの位置（-1：応答なし）</param>
        private T Command<T>(int cls, int id, int resultAt, params byte[] payload) where T : BgApiResponse, new()
        {
            lock (commandLock)
            {
                byte[] packet = new byte[] { (byte)(payload.Length >> 8), (byte)payload.Length, (byte)cls, (byte)id }.Concat(payload).ToArray();
                output.Write(packet, 0, packet.Length);
                output.Flush();
                Thread.Sleep(blesleeptime);

                T res = new T();
                if (resultAt >= 0)
                {
                    byte[] rsp = responses.Take();
                    if (rsp.Length > resultAt)
                    {
                        // Only result is kept, whereas BGAPI responses such as the attclient ones
                        // also carry other fields (connection). An empty response, like the
                        // txpower one, leaves result at 0.
                        res.result = U16(rsp, resultAt);
                    }
                }
                return res;
            }
        }

        private void ReadLoop()
        {
            try
            {
                while (true)
                {
                    byte[] header = ReadBytes(4);
                    byte[] payload = ReadBytes(((header[0] & 0x07) << 8) | header[1]);
                    if ((header[0] & 0x80) == 0)
                    {
                        responses.Add(payload);
                    }
                    else
                    {
                        BgApiEvent evt = ParseEvent((header[2] << 8) | header[3], payload);
                        if (evt != null)
                        {
                            events.Add(evt);
                        }
                    }
                }
            }
            catch
            {
                //ポートが閉じられた場合は終了する
            }
        }

        private byte[] ReadBytes(int count)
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

        private void EventLoop()
        {
            foreach (BgApiEvent evt in events.GetConsumingEnumerable())
            {
                HandleEvent(evt);
            }
        }

        /// <summary>
        /// イベントのペイロードを解析する（対象外のイベントはnull）
        /// </summary>
        /// <param name="classAndId">上位バイト：class、下位バイト：id</param>
        private static BgApiEvent ParseEvent(int classAndId, byte[] p)
        {
            // Only these ten event kinds become objects here, and each keeps just some of its
            // BGAPI fields. Any other event, including the system boot event (class 0, id 0),
            // gives null and is dropped, whereas BGAPI defines many more events.
            switch (classAndId)
            {
                case 0x0006:
                    return new ble_msg_system_protocol_error_evt_t();
                case 0x0300:
                    return new ble_msg_connection_status_evt_t { connection = p[0], flags = p[1] };
                case 0x0303:
                    return new ble_msg_connection_raw_rx_evt_t();
                case 0x0304:
                    return new ble_msg_connection_disconnected_evt_t();
                case 0x0401:
                    return new ble_msg_attclient_procedure_completed_evt_t { connection = p[0], chrhandle = U16(p, 3) };
                case 0x0402:
                    return new ble_msg_attclient_group_found_evt_t { start = U16(p, 1), end = U16(p, 3), uuid = Uint8Array(p, 5) };
                case 0x0404:
                    return new ble_msg_attclient_find_information_found_evt_t { chrhandle = U16(p, 1), uuid = Uint8Array(p, 3) };
                case 0x0405:
                    return new ble_msg_attclient_attribute_value_evt_t { value = Uint8Array(p, 4) };
                case 0x0700:
                    return new ble_msg_hardware_io_port_status_evt_t { state = p[6] };
                case 0x0701:
                    return new ble_msg_hardware_soft_timer_evt_t();
                default:
                    return null;
            }
        }

        private static int U16(byte[] p, int at)
        {
            return p[at] | (p[at + 1] << 8);
        }

        private static byte[] Uint8Array(byte[] p, int at)
        {
            return p.Skip(at + 1).Take(p[at]).ToArray();
        }
    }
}
