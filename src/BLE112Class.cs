/*
 * Runs the PC side of a BLE link through a BgApi dongle: it advertises, accepts a phone's
 * connection, discovers one service and characteristic, enables notifications on it, and reports
 * progress to listeners through ResponseEventOccurred. HandleEvent is the single entry for stack
 * events, and it advances the private APP_STATUS state machine in the order connection status,
 * group found, find information, then procedure completed. Incoming attribute chunks accumulate in
 * dataRecevedList until a text marker chunk arrives; the bytes are then bit-inverted back and
 * raised as login, text or image events. A WinForms timer cross-checks a counter bumped by dongle
 * soft-timer events to detect a silent link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BgApiDriver;
using System.Windows.Forms;
using Jalbevio.Common;


namespace MLxReceiver
{
    /// <summary>
    /// BLE受信イベントArgs
    /// </summary>
    public class BLEEventArgs : EventArgs
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="type">受信イベント種類</param>
        /// <param name="message">文字列データ</param>
        public BLEEventArgs(BLEEventType type, string message)
        {
            this.Type = type;
            this.Message = message;
            // Exactly one of Message and Binary is set by each constructor; the other stays null,
            // so handlers choose which to read by Type.
            this.Binary = null;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="type">受信イベント種類</param>
        /// <param name="binary">バイナリデータ</param>
        public BLEEventArgs(BLEEventType type, byte[] binary)
        {
            this.Type = type;
            this.Message = null;
            this.Binary = binary;
        }

        /// <summary>
        /// 種類
        /// </summary>
        public BLEEventType Type { get; private set; }

        /// <summary>
        /// 文字列データ
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// バイナリデータ
        /// </summary>
        public byte[] Binary { get; private set; }
    }

    /// <summary>
    /// Extends BgApi with the connection state machine and framing protocol; Open must succeed
    /// (init does this) before any ble_cmd call is issued.
    /// </summary>
    public class BLE112Class : BgApi
    {
        #region "constructor"

        /// <summary>
        /// Matched byte-for-byte with SequenceEqual against the uuid reported by group-found
        /// events, and also sent as the group type in the service search, so its byte order must
        /// match what the stack reports.
        /// </summary>
        private static readonly byte[] SERVICE_UUID = new byte[] { 0x00, 0x28 };
        /// <summary>
        /// Compared byte-for-byte against find-information results to pick out the measurement
        /// characteristic handle.
        /// </summary>
        private static readonly byte[] CHARACTERISTIC_UUID = new byte[] { 0xd3, 0x93, 0xa8, 0x0c, 0xf3, 0x86, 0x77, 0x8b, 0xe6, 0x11, 0xa5, 0x6d, 0xbc, 0xad, 0x7f, 0xd9 };

        public event EventHandler<BLEEventArgs> ResponseEventOccurred;

        /// <summary>
        /// Tick runs on the UI thread; it compares watchDogCount with lastWatchDogCount to see
        /// whether soft-timer events stopped arriving.
        /// </summary>
        private Timer _watchDog = null;
        /// <summary>
        /// Incremented by each hardware soft-timer event and wrapped to 0 at 1000, so it always
        /// stays in 0..999.
        /// </summary>
        private int watchDogCount = 0;
        /// <summary>
        /// -1 can never equal watchDogCount, so resetting it here guarantees the next watchdog tick
        /// does not treat the link as stalled.
        /// </summary>
        private int lastWatchDogCount = -1;

        /// <summary>
        /// Holds received chunks still bit-inverted; every completion path clears it, including
        /// failures, so the next transfer starts empty.
        /// </summary>
        List<byte> dataRecevedList = new List<byte>();
        /// <summary>
        /// Set once the login string has been delivered; while false, the watchdog keeps requesting
        /// a long read of the measurement characteristic.
        /// </summary>
        private bool loginFlag = false;

        private bool isTimeout = false;

        /// <summary>
        /// Ordering of the enum values matters: the watchdog uses greater-than STATE_STANDBY and
        /// the soft-timer branch uses at-least STATE_LISTENING_LOGINUSER.
        /// </summary>
        private APP_STATUS app_status;
        /// <summary>
        /// Handle range of the matched service, filled by the group-found event and used for the
        /// attribute search; zero means nothing found yet.
        /// </summary>
        private int att_handlesearch_start;
        private int att_handlesearch_end;
        private int att_handle_measurement_ccc;
        private int att_handle_measurement;
        /// <summary>
        /// Stored from the connection status event so the watchdog can issue reads outside of an
        /// event that carries the connection.
        /// </summary>
        private byte connection_handle;

        public BLE112Class(string comPort, Timer watchdog ,bool isTimeout, int blesleeptime)
            : base(comPort, blesleeptime)
        {
            _watchDog = watchdog;
            // The timer is stopped here and only runs after watchStart, so no stall check happens
            // before init has set up the soft timer.
            _watchDog.Stop();
            // Removing before adding keeps at most one subscription of this instance's handler on
            // the shared timer.
            _watchDog.Tick -= WatchBog_Tick;
            _watchDog.Tick += WatchBog_Tick;

            // 1500 ms between checks; a stall is declared only when no soft-timer event arrived
            // during a whole interval.
            _watchDog.Interval = 1500;

            this.isTimeout = isTimeout;
        }

        public bool WatchState
        {
            // False also when no timer was supplied, so callers may query it before or after
            // Terminate.
            get { return _watchDog != null && this._watchDog.Enabled; }
        }

        public void watchStart()
        {
            _watchDog.Start();
        }

        public void Terminate(bool close)
        {
            try
            {
                // Any exception from stopping, resetting or closing is swallowed, so Terminate
                // never throws to its caller.
                _watchDog.Stop();

                if (close)
                {
                    // When close is true the dongle is sent a reset command before the port is
                    // closed.
                    ble_cmd_system_reset(0);
                }
                this.Close();
            }
            catch{
            }
        }

        #endregion

        #region "watch dog"

        /// <summary>
        /// Both the stall check and the login read are skipped in standby; the read is also skipped
        /// once loginFlag is set.
        /// </summary>
        void WatchBog_Tick(object sender, EventArgs e)
        {
            //前回のチェックからソフトタイマーのカウントが進んでいない場合、切断とする
            if ((app_status > APP_STATUS.STATE_STANDBY) && isTimeout == true
                && this.lastWatchDogCount == this.watchDogCount)
            {
                // With isTimeout true and the counter unchanged since the last tick, disconnects
                // with the default code, which raises DISCONNECTED only when MainForm.HardConnect
                // is true.
                disConnect();
            }
            // Updating after the check means a stall is detected by comparing two consecutive
            // ticks, so it takes at least two ticks with no soft-timer event.
            this.lastWatchDogCount = this.watchDogCount;
                
            // The long read makes the stack send attribute value chunks and then a
            // procedure-completed event for this handle, where the login string is decoded.
            if (app_status == APP_STATUS.STATE_LISTENING_LOGINUSER && loginFlag == false)
            {
                //認証コードが送られてくるのを待つ
                ble_cmd_attclient_read_long(
                    connection: connection_handle,
                    chrhandle: this.att_handle_measurement
                    );
            }
        }

        #endregion
        /// <summary>
        /// 初期化
        /// </summary>
        public void init()
        {
            Logger.WriteInformation("開始 --->", null);
            // Order matters: the port must be open before the power, advertising and mode commands
            // below, each of which throws on a non-zero result.
            this.Open(false);

            PowerON_OFF(true);

            // advertisementパラメータの設定
            ble_msg_gap_set_adv_parameters_rsp_t res_0 = ble_cmd_gap_set_adv_parameters(32, 48, 7);
            if (!IsSeccess(res_0))
            {
                Logger.WriteInformation("終了 ## エラー ##", null);

                // The error text comes from m_ble_error2string keyed by the result code; the
                // status event below is raised only if this step succeeded.
                throw new Exception("Error at ble_cmd_gap_set_adv_parameters\nMessage = " + m_ble_error2string[(ble_error)res_0.result]);
            }

            if (ResponseEventOccurred != null)   //ドングル側　「接続待ち中」
            {
                ResponseEventOccurred(this, new BLEEventArgs(BLEEventType.STATUS, "CONNECT_WAITING"));
            }

            // シェアービューワから受信待ち状態にする
            string hostname = "JalbevioVoice_" + Environment.MachineName;
            // アドバタイズデータは31バイトまでのため、名前は26バイト（31 - フラグ3 - 長さと種別2）までにする
            byte[] b = Encoding.ASCII.GetBytes(hostname).Take(26).ToArray();
            // Length byte counts the type byte plus the name; for a 20-byte name, len is 21 and
            // the whole buffer is 3 + 2 + 20 = 25 bytes.
            byte len = Convert.ToByte(b.Length + 1);
            byte[] b_adv = new byte[] { len, 0x09 }.Concat(b).ToArray();
            // The first three bytes are the flags structure mentioned above, and the name
            // structure follows it.
            byte[] buf = new byte[] { 0x02, 0x01, 0x1A }.Concat(b_adv).ToArray();
            ble_msg_gap_set_adv_data_rsp_t res_1 = ble_cmd_gap_set_adv_data(scan_rsp: 0xff, adv_data: buf);
            if (!IsSeccess(res_1))
            {
                throw new Exception("Error at ble_cmd_gap_set_adv_data\nMessage = " + m_ble_error2string[(ble_error)res_1.result]);
            }

            ble_msg_gap_set_mode_rsp_t res_2 = ble_cmd_gap_set_mode(discover: 4, connect: 2);
            if (!IsSeccess(res_2))
            {
                Logger.WriteInformation("ble_cmd_gap_set_mode(4, 2) 終了 ## エラー ##", null);

                throw new Exception("Error at ble_cmd_gap_set_mode\nMessage = " + m_ble_error2string[(ble_error)res_2.result]);
            }
            // Starts the periodic dongle soft timer whose events feed watchDogCount; without it
            // the watchdog would see no progress once connected.
            ble_cmd_hardware_set_soft_timer(32768, this.att_handle_measurement_ccc, 0);

            // Set only after every command succeeded; an exception earlier leaves the previous
            // state unchanged.
            app_status = APP_STATUS.STATE_SCANNING;

            Logger.WriteInformation("終了 <---", null);
        }

        public static bool IsSeccess(BgApiResponse res)
        {
            // A response counts as success only when its result code is zero.
            return (res.result == 0);
        }

        /// <summary>
        /// 切断処理、グローバル変数の初期化
        /// </summary>
        /// <remarks>無線端末側（ドングルから切断）</remarks>
        public void disConnect(int fromClient = 0x00)
        {
            // Resets every handle and the state so the next connection runs discovery from
            // scratch.
            app_status = APP_STATUS.STATE_STANDBY;
            connection_handle = 0x00;
            att_handlesearch_start = 0x00;
            att_handlesearch_end = 0x00;
            att_handle_measurement = 0x00;
            att_handle_measurement_ccc = 0x00;

            // -1 keeps the watchdog from matching a stale count after the next connection.
            this.lastWatchDogCount = -1;
            this.loginFlag = false;

            //ライブラリから強制的に切断した場合は切断イベントを発行しない。
            //BLEコンポーネントの前提としている挙動
            if (fromClient != 0x8004)
            {
                //切断イベントを発行
                if (this.ResponseEventOccurred != null)
                {
                    // Code 0x01 means the phone or the stack reported the disconnect; any other
                    // value except 0x8004 is treated as the dongle side.
                    if (fromClient == 0x01)
                    {
                        //クライアント側から切断
                        Logger.WriteError("disConnect Client --------------->", null);
                        this.ResponseEventOccurred(this, new BLEEventArgs(BLEEventType.STATUS, "DISCONNECTED_DEVICE"));
                    }
                    else
                    {
                        //ドングル側から切断
                        if (MainForm.HardConnect == true)   //デバイスオープンが接続している
                        {
                            //切断イベント
                            Logger.WriteError("disConnect --------------->", null);
                            // Raised only when MainForm.HardConnect is true; otherwise the state
                            // is reset silently.
                            this.ResponseEventOccurred(this, new BLEEventArgs(BLEEventType.STATUS, "DISCONNECTED"));
                        }
                    }
                }
            }
        }

        protected override void HandleEvent(BgApiEvent evt)
        {
            if (evt is ble_msg_connection_disconnected_evt_t)
            {
                // Passes 1 so listeners get DISCONNECTED_DEVICE rather than DISCONNECTED.
                disConnect(1);

            }
            else if (evt is ble_msg_attclient_attribute_value_evt_t)
            {
                // Every value chunk, from notifications or long reads, goes through the marker and
                // accumulation logic.
                this.RecieveFromMobile((ble_msg_attclient_attribute_value_evt_t)evt);
            }
            else if (evt is ble_msg_attclient_group_found_evt_t)
            {
                var e = (ble_msg_attclient_group_found_evt_t)evt;
                // Non-matching groups are ignored, so if no group matches, att_handlesearch_end
                // stays 0 and discovery stalls in STATE_FINDING_SERVICES.
                if (e.uuid.SequenceEqual(SERVICE_UUID))
                {
                    // 該当サービスが見つかった場合
                    // サービスに紐付いている属性の取得に移る
                    att_handlesearch_start = e.start;
                    att_handlesearch_end = e.end;
                }
            }
            else if (evt is ble_msg_attclient_find_information_found_evt_t)
            {
                var e = (ble_msg_attclient_find_information_found_evt_t)evt;
                // The measurement handle must be seen first: the second branch only accepts its
                // handle once att_handle_measurement is non-zero.
                if (e.uuid.SequenceEqual(CHARACTERISTIC_UUID))
                {
                    // 該当Characteristicを見つけた場合
                    att_handle_measurement = e.chrhandle;
                }
                else if (e.uuid.SequenceEqual(new byte[] { 0x02, 0x29 })
                    && att_handle_measurement > 0)
                {
                    // 該当Descriptorが見つかった場合
                    att_handle_measurement_ccc = e.chrhandle;
                }
            }
            else if (evt is ble_msg_attclient_procedure_completed_evt_t)
            {
                var e = (ble_msg_attclient_procedure_completed_evt_t)evt;
                switch (app_status)
                {
                    // 接続確立後、サービスに紐付いている属性を取得
                    case APP_STATUS.STATE_FINDING_SERVICES:
                        // The search range is used only if the service was found; otherwise the
                        // state stays unchanged.
                        if (0 < att_handlesearch_end)
                        {

                            ble_cmd_attclient_find_information(
                                connection: e.connection,
                                start: att_handlesearch_start,
                                end: att_handlesearch_end
                                );
                            app_status = APP_STATUS.STATE_FINDING_ATTRIBUTES;
                        }
                        break;
                    case APP_STATUS.STATE_FINDING_ATTRIBUTES:
                        // Writing 0x01 0x00 to the descriptor found above is the step that turns
                        // on value events for the characteristic.
                        if (0 < att_handle_measurement_ccc)
                        {
                            //通知可能にした
                            ble_cmd_attclient_attribute_write(
                                connection: e.connection,
                                atthandle: this.att_handle_measurement_ccc,
                                data: new byte[] { 0x01, 0x00 }
                                );
                            app_status = APP_STATUS.STATE_LISTENING_LOGINUSER;
                        }
                        break;
                    case APP_STATUS.STATE_LISTENING_LOGINUSER:
                        // Procedures completed for other handles, such as the descriptor write,
                        // are ignored here.
                        if (att_handle_measurement != e.chrhandle)
                        {
                            break;
                        }
                        // ToArray copies the list, so DecriptData inverts the copy and the buffer
                        // is cleared afterwards regardless of the outcome.
                        byte[] retData = this.dataRecevedList.ToArray();
                        retData = DecriptData(retData);

                        string loginId = Encoding.UTF8.GetString(retData);
                        string[] coonect_id_array = loginId.Split('.');
                        // Only text that splits into exactly three dot-separated parts counts as a
                        // login; for "a.b.c" the login event fires and the state moves on, while
                        // any other text is discarded and the read repeats on the next tick.
                        if (coonect_id_array.Length == 3)
                        {
                            if (ResponseEventOccurred != null)   //ドングル側　「接続中」
                            {
                                loginFlag = true;
                                ResponseEventOccurred(this, new BLEEventArgs(BLEEventType.LOGIN_USER, loginId));
                            }
                            app_status = APP_STATUS.STATE_LISTENING_MEASUREMENTS;

                            // Reset after login so the watchdog starts measuring from the new
                            // state.
                            this.lastWatchDogCount = - 1;

                        }
                        dataRecevedList.Clear();
                        break;
                }
            }
            else if (evt is ble_msg_connection_raw_rx_evt_t)
            {
                // Raw receive events are not processed; they only print an empty console line.
                Console.WriteLine("");
            }
            else if (evt is ble_msg_connection_status_evt_t)
            {
                var e = (ble_msg_connection_status_evt_t)evt;
                // Both bit 0 and bit 2 must be set to start service discovery over the full handle
                // range 0x0001 to 0xffff.
                if ((e.flags & 0x05) == 0x05)
                {

                    connection_handle = (byte)e.connection;
                    // 接続中のデバイスからServiceを検索（Service UUID:0x2800で検索）
                    ble_cmd_attclient_read_by_group_type(
                        connection: e.connection,
                        start: 0x0001,
                        end: 0xffff,
                        uuid: SERVICE_UUID
                        );
                    app_status = APP_STATUS.STATE_FINDING_SERVICES;

                    this.lastWatchDogCount = -1;
                }
                else if ((e.flags & 0x01) == 0)   //未接続の通知のみエラー（接続済みの接続のパラメータ変更などは何もしない）
                {
                    // This exception leaves HandleEvent; the state is not changed before it is
                    // thrown.
                    throw new Exception(string.Format("at {0} error = {1}", "ble_cmd_attclient_read_by_group_type", "(e.flags & 0x05) != 0x05"));
                }
            }
            else if (evt is ble_msg_hardware_soft_timer_evt_t)
            {
                //watch dog
                watchDogCount++;
                // Wraps so the counter goes ..., 998, 999, 0; the watchdog only tests equality, so
                // wrapping does not trigger a stall.
                if (watchDogCount == 1000)
                {
                    watchDogCount = 0;
                }
                // Every soft-timer tick after notifications are on re-raises CONNECTED, so
                // listeners receive it repeatedly, not once.
                if (app_status >= APP_STATUS.STATE_LISTENING_LOGINUSER)
                {
                    if (ResponseEventOccurred != null)   //ドングル側　「接続中」
                    {

                        this.ResponseEventOccurred(this, new BLEEventArgs(BLEEventType.STATUS, "CONNECTED"));
                    }
                }
            }
            else if (evt is ble_msg_hardware_io_port_status_evt_t)
            {
                // Any state other than 99 raises DISCONNECTED, but the connection state and
                // handles are not reset here.
                if (ResponseEventOccurred != null && ((ble_msg_hardware_io_port_status_evt_t)evt).state != 99)   //ドングル側　「接続中」99==正常受信
                {
                    this.ResponseEventOccurred(this, new BLEEventArgs(BLEEventType.STATUS, "DISCONNECTED"));
                }
            }
            else if (evt is ble_msg_system_protocol_error_evt_t)
            {
                //BGSDKに不正なデータを送信した場合、ドングルから切断イベントがあがってこないため、
                //ここで切断する。
                Logger.WriteError("ble_msg_system_protocol_error_evt_t --------------->", null);
                if (this.ResponseEventOccurred != null)
                {
                    // Only the event is raised; app_status and handles keep their values.
                    this.ResponseEventOccurred(this, new BLEEventArgs(BLEEventType.STATUS, "DISCONNECTED"));
                }
            }
            else
            {
                // Unhandled event types are only written to the console.
                Console.WriteLine("BLE112__" + evt.ToString());
            }
        }
        /// <summary>
        /// 電源の ON OFF
        /// </summary>
        /// <param name="on">true：ON、false：OFF</param>
        public void PowerON_OFF(bool on)
        {
            // True sends 0x08 to set_txpower and false sends 0x00.
            this.ble_cmd_hardware_set_txpower(on == true ? 0x08 : 0x00);
        }

        /// <summary>
        /// モバイル端末から受信したバイナリコードを文字列に変換する
        /// </summary>
        /// <param name="e">受信イベント</param>
        private void RecieveFromMobile(ble_msg_attclient_attribute_value_evt_t e)
        {
            string data = "";

            try
            {
                // BitConverter produces hyphenated hex, so the log shows the raw, still inverted
                // bytes.
                string data_hex = BitConverter.ToString(e.value);

                Logger.WriteSystem("RecieveFromMobile呼び出し count=" + e.value.Length.ToString() + " data=" + data_hex);

                // Markers are compared as plain text before any inversion; if decoding throws,
                // data stays empty and the chunk is treated as payload.
                data = Encoding.UTF8.GetString(e.value);
            }
            catch (Exception er)
            {
                Logger.WriteError(er.ToString(), null);
            }

            // Any chunk whose text is exactly a marker is taken as that marker, never as payload;
            // EOM delivers the whole decoded buffer as TRANSFER with no length header check.
            if (data.Equals(EOM))   //送信完了
            {
                Logger.WriteSystem("EOM 受信");

                byte[] retData = this.dataRecevedList.ToArray();
                retData = DecriptData(retData);

                string retVal = Encoding.UTF8.GetString(retData);

                dataRecevedList.Clear();

                if (ResponseEventOccurred != null)   //ドングル側　「接続中」
                {
                    //判定に成功した場合
                    this.ResponseEventOccurred(this, new BLEEventArgs(BLEEventType.TRANSFER, retVal));
                }
            }
            else if (data.Equals(EOM_USER))
            {
                byte[] retData = this.dataRecevedList.ToArray();
                retData = DecriptData(retData);

                string retVal = Encoding.UTF8.GetString(retData);

                if (ResponseEventOccurred != null)   //ドングル側　「接続中」
                {
                    //認証コードが受信できた
                    loginFlag = true;
                    // Unlike the procedure-completed path, this login path does not check for
                    // three dot-separated parts and does not change app_status.
                    ResponseEventOccurred(this, new BLEEventArgs(BLEEventType.LOGIN_USER, retVal));
                }
                dataRecevedList.Clear();
            }
            else if (data.Equals(EOM_DISCONNECT))
            {
                Console.WriteLine("終了コマンド 受信");

                this.dataRecevedList.Clear();

                // The port is closed before disConnect(1) so DISCONNECTED_DEVICE is raised after
                // the dongle is no longer in use.
                this.Close();

                disConnect(fromClient:0x01);
            }
            else if (data.Equals(EOM_IMAGE))   //送信完了
            {
                Logger.WriteSystem("EOM_IMAGE 受信");
                Logger.WriteSystem("全データ受信サイズ count=" + this.dataRecevedList.Count.ToString());

                string recvorg = "(不明 / 不明)";

                try
                {
                    byte[] retData = this.dataRecevedList.ToArray();
                    retData = DecriptData(retData);

                    // -1 stays if the digits cannot be parsed, which always makes the size check
                    // below fail.
                    int directiveLen = -1;
                    int headerLen = 10;   //固定値

                    byte[] retHeader = new byte[headerLen];
                    // The header is the last 10 decoded bytes, "(" then eight digits then ")"; a
                    // buffer shorter than 10 bytes makes Array.Copy throw, and the catch shows
                    // "(不明 / 不明)".
                    Array.Copy(retData, retData.Length - headerLen, retHeader, 0, headerLen);
                    string retHeaderString = Encoding.UTF8.GetString(retHeader);

                    // Multi-byte or invalid UTF-8 in the header changes the string length, so the
                    // length test rejects it before Substring is used.
                    if((retHeaderString.Length != headerLen) || (retHeaderString.Substring(0, 1) != "(") || (retHeaderString.Substring(9, 1) != ")"))
                    {
                        recvorg = "(" + retData.Length + " / 不明)";

                        throw new System.Exception("JPEGファイルデータ欠損エラー 受信データ:" + recvorg);
                    }

                    try
                    {
                        // Example: a 1234-byte body ends with "(00001234)", giving 1234, which
                        // must equal 1244 - 10 below.
                        directiveLen = System.Convert.ToInt32(retHeaderString.Substring(1, 8));
                    }
                    catch{}

                    if(directiveLen != retData.Length - headerLen)
                    {
                        recvorg = "(" + (retData.Length - headerLen) + "/" + directiveLen + ")";
                        throw new System.Exception("JPEGファイルのサイズ不一致(データ欠損エラー) 受信データ:" + recvorg);
                    }

                    byte[] retBody = new byte[retData.Length - headerLen];
                    // Copying from index 0 takes everything before the trailing header as the
                    // body.
                    Array.Copy(retData, retBody, retBody.Length);

                    dataRecevedList.Clear();

                    if (ResponseEventOccurred != null)   //ドングル側　「接続中」
                    {
                        //判定に成功した場合
                        this.ResponseEventOccurred(this, new BLEEventArgs(BLEEventType.IMAGE, retBody));
                    }
                }
                catch (Exception err)
                {
                    this.dataRecevedList.Clear();

                    Logger.WriteError(err.ToString(), null);

                    // MessageBox.Show blocks until dismissed; running it on its own thread lets
                    // HandleEvent return at once, while the Form exists only for the using block.
                    using (Form f = new Form()) 
                    { 
                        f.TopMost = true;
                        System.Threading.Thread th_wrn1 = new System.Threading.Thread(delegate()
                        {
                            MessageBox.Show("無線通信不良のため、画像の受信に失敗しました。" + Environment.NewLine + "モバイル端末をUSBドングルと安定した通信を行える場所に移動してから転送し直してください。"
                                             + Environment.NewLine + "受信データ: " + recvorg
                                                         , Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        });
                        th_wrn1.Start();
                        f.TopMost = false;
                    }
                }
            }
            else if (data.Equals(EOM_C))   //送信完了
            {
                // Same framing and checks as EOM_IMAGE, but the body is decoded as UTF-8 text and
                // raised as TRANSFER.
                Logger.WriteSystem("EOM_C 受信");
                Logger.WriteSystem("全データ受信サイズ count=" + this.dataRecevedList.Count.ToString());

                string recvorg = "(不明 / 不明)";

                try
                {
                    byte[] retData = this.dataRecevedList.ToArray();
                    retData = DecriptData(retData);

                    int directiveLen = -1;
                    int headerLen = 10;   //固定値

                    byte[] retHeader = new byte[headerLen];
                    // Fewer than 10 buffered bytes makes this copy throw and leaves recvorg at
                    // "(不明 / 不明)".
                    Array.Copy(retData, retData.Length - headerLen, retHeader, 0, headerLen);
                    string retHeaderString = Encoding.UTF8.GetString(retHeader);

                    if((retHeaderString.Length != headerLen) || (retHeaderString.Substring(0, 1) != "(") || (retHeaderString.Substring(9, 1) != ")"))
                    {
                        recvorg = "(" + retData.Length + " / 不明)";

                        throw new System.Exception("テキストデータ欠損エラー 受信データ:" + recvorg);
                    }

                    try
                    {
                        // A parse failure leaves -1, so the length check below rejects the data.
                        directiveLen = System.Convert.ToInt32(retHeaderString.Substring(1, 8));
                    }
                    catch { }

                    if (directiveLen != retData.Length - headerLen)
                    {
                        recvorg = "(" + (retData.Length - headerLen) + "/" + directiveLen + ")";
                        throw new System.Exception("テキストデータのサイズ不一致(データ欠損エラー) 受信データ:" + recvorg);
                    }

                    byte[] retBody = new byte[retData.Length - headerLen];
                    Array.Copy(retData, retBody, retBody.Length);

                    String retVal = Encoding.UTF8.GetString(retBody);

                    this.dataRecevedList.Clear();

                    if (ResponseEventOccurred != null)   //ドングル側　「接続中」
                    {
                        //判定に成功した場合
                        this.ResponseEventOccurred(this, new BLEEventArgs(BLEEventType.TRANSFER, retVal));
                    }
                }
                catch (Exception err)
                {
                    this.dataRecevedList.Clear();

                    Logger.WriteError(err.ToString(), null);

                    using (Form f = new Form()) 
                    { 
                        f.TopMost = true;
                        // The error dialog runs on a separate thread so the event path is not
                        // blocked while it is open.
                        System.Threading.Thread th_wrn1 = new System.Threading.Thread(delegate()
                        {
                            MessageBox.Show("無線通信不良のため、テキストデータの受信に失敗しました。" + Environment.NewLine + "モバイル端末をUSBドングルと安定した通信を行える場所に移動してから転送し直してください。"
                                             + Environment.NewLine + "受信データ: " + recvorg
                                                         , Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        });
                        th_wrn1.Start();
                        f.TopMost = false;
                    }
                }
            }
            else
            {
                // Chunks are stored still inverted and decoded only when a marker arrives;
                // RECVSTART is raised for every chunk, not just the first.
                this.dataRecevedList.AddRange(e.value);

                //受信開始
                if (ResponseEventOccurred != null)   //ドングル側　「接続中」
                {
                    //判定に成功した場合
                    ResponseEventOccurred(this, new BLEEventArgs(BLEEventType.RECVSTART, ""));
                }
            }
        }

        /// <summary>
        /// ビット反転されたbyte[]を元に戻す
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private byte[] DecriptData(byte[] input)
        {
            // Inverts each byte in place and returns the same array; for example 0x3A becomes
            // 0xC5, and inverting twice restores the original.
            for (int i = 0; i < input.Count(); i++)
            {
                input[i] = (byte)~input[i];
            }

            return input;
        }

        /// <summary>
        /// Marker chunks are matched by exact string equality against the whole decoded chunk, so
        /// "EOM_USER" never matches EOM.
        /// </summary>
        static private readonly string EOM = "EOM";
        static private readonly string EOM_USER = "EOM_USER";
        static private readonly string EOM_DISCONNECT = "EOM_DISCONNECT";

        static private readonly string EOM_IMAGE = "EOM_IMAGE";
        static private readonly string EOM_C = "EOM_C";

        private enum APP_STATUS : int
        {
            STATE_STANDBY = 0,
            STATE_SCANNING = 1,
            STATE_CONNECTING = 2,
            STATE_FINDING_SERVICES = 3,
            STATE_FINDING_ATTRIBUTES = 4,
            STATE_LISTENING_LOGINUSER = 5,
            STATE_LISTENING_MEASUREMENTS = 6,
        }
    }
}
