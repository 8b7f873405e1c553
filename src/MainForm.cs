/*
 * Shows a window that, once loaded, opens the dongle on the given port through BLE112Class and
 * starts watching it. Events from ResponseEventOccurred are shown as they come: status text in the
 * top label, images in the zoomable picture box, and every other event as a line in the list.
 * Those events come from the driver's thread and are passed to the UI thread with BeginInvoke. The
 * static HardConnect flag is set after init succeeds and cleared on close, just before the driver
 * is terminated.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Jalbevio.Common;

namespace MLxReceiver
{
    /// <summary>
    /// メイン画面
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// ドングルのオープンに成功している場合true
        /// </summary>
        public static bool HardConnect = false;

        private BLE112Class ble;
        private Label statusLabel = new Label();
        private ListBox receivedList = new ListBox();
        private PictureBox imageBox = new PictureBox();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="port">ドングルのポート</param>
        public MainForm(string port)
        {
            this.Text = "MLxReceiver";
            this.ClientSize = new Size(640, 400);
            statusLabel.Dock = DockStyle.Top;
            receivedList.Dock = DockStyle.Left;
            receivedList.Width = 320;
            imageBox.Dock = DockStyle.Fill;
            imageBox.SizeMode = PictureBoxSizeMode.Zoom;
            // Docking is laid out from the last control in the collection back to the first. So
            // statusLabel takes the top, receivedList the left 320 pixels, and imageBox fills what
            // remains.
            this.Controls.AddRange(new Control[] { imageBox, receivedList, statusLabel });

            ble = new BLE112Class(port, new Timer(), true, 10);
            ble.ResponseEventOccurred += Ble_ResponseEventOccurred;
            this.Load += MainForm_Load;
            this.FormClosed += MainForm_FormClosed;
        }

        void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                ble.init();
                // HardConnect becomes true only if init returns without throwing. If watchStart
                // then throws, the flag stays true while the error is logged and shown.
                HardConnect = true;
                ble.watchStart();
            }
            catch (Exception err)
            {
                Logger.WriteError(err.ToString(), null);
                MessageBox.Show(err.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            HardConnect = false;
            ble.Terminate(true);
        }

        void Ble_ResponseEventOccurred(object sender, BLEEventArgs e)
        {
            //ドライバのスレッドから呼ばれるため画面のスレッドで処理する
            if (!this.IsDisposed)
            {
                // Events are skipped once the form is disposed. BeginInvoke only queues the work,
                // so the driver thread does not wait for the screen to update.
                this.BeginInvoke((Action)(() => ShowEvent(e)));
            }
        }

        private void ShowEvent(BLEEventArgs e)
        {
            switch (e.Type)
            {
                case BLEEventType.STATUS:
                    statusLabel.Text = e.Message;
                    break;
                case BLEEventType.RECVSTART:
                    statusLabel.Text = "RECEIVING";
                    break;
                case BLEEventType.IMAGE:
                    imageBox.Image = Image.FromStream(new MemoryStream(e.Binary));
                    break;
                default:
                    receivedList.Items.Add(e.Type + ": " + e.Message);
                    break;
            }
        }
    }
}
