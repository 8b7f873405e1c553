using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MLxReceiver.Tests
{
    /// <summary>
    /// スタンドインのドングルと端末につないだBLE112Class（MainFormと同じ手順で開始する）
    /// </summary>
    class Session : IDisposable
    {
        /// <summary>
        /// Each session gets its own random directory to hold the two pty links, and Dispose
        /// deletes it recursively.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Process socat;
        private readonly Process standIn;
        private readonly StreamWriter phone;
        private readonly BLE112Class ble;
        private readonly List<BLEEventArgs> events = new List<BLEEventArgs>();

        public Session()
        {
            Directory.CreateDirectory(dir);
            socat = Process.Start("socat", string.Format("pty,raw,echo=0,link={0}/program pty,raw,echo=0,link={0}/dongle", dir));
            while (!File.Exists(dir + "/program") || !File.Exists(dir + "/dongle"))
            {
                Thread.Sleep(50);
            }
            standIn = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bled112StandIn.exe") + " " + dir + "/dongle")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
            });
            phone = new StreamWriter(standIn.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };

            ble = new BLE112Class(dir + "/program", new System.Windows.Forms.Timer(), true, 0);
            // The handler adds under the same lock that WaitFor and Connect use to read and clear
            // the list.
            ble.ResponseEventOccurred += (sender, e) => { lock (events) { events.Add(e); } };
            // HardConnect is static and is set before init and watchStart, so it stays set for
            // every later session in the process.
            MainForm.HardConnect = true;
            ble.init();
            ble.watchStart();
        }

        /// <summary>
        /// 端末の操作をスタンドインに送る
        /// </summary>
        public void Send(params string[] actions)
        {
            foreach (string action in actions)
            {
                phone.WriteLine(action);
            }
        }

        /// <summary>
        /// 端末から接続してログインする
        /// </summary>
        public void Connect()
        {
            // Clearing matters because WaitFor never removes events: on a second Connect in the
            // same session, the LOGIN_USER from the first login would otherwise match at once.
            lock (events)
            {
                events.Clear();
            }
            Send("connect 12.taro.abc");
            Assert.NotNull(WaitFor(BLEEventType.LOGIN_USER, "12.taro.abc"));
        }

        /// <summary>
        /// イベントを待つ（メッセージループを回しながら）。来なければnull
        /// </summary>
        public BLEEventArgs WaitFor(BLEEventType type, string message, int seconds = 10)
        {
            // The do-while checks at least once even with seconds = 0. With a zero timeout, the
            // event must therefore already be in the list when the call starts. A null message
            // matches any message of the given type.
            DateTime limit = DateTime.Now.AddSeconds(seconds);
            do
            {
                lock (events)
                {
                    BLEEventArgs found = events.FirstOrDefault(e => e.Type == type && (message == null || e.Message == message));
                    if (found != null)
                    {
                        return found;
                    }
                }
                // Running pending messages lets the Windows Forms Timer given to BLE112Class tick
                // on this thread.
                Application.DoEvents();
                Thread.Sleep(20);
            } while (DateTime.Now < limit);
            return null;
        }

        public void Dispose()
        {
            ble.Terminate(true);
            foreach (Process process in new[] { standIn, socat })
            {
                try
                {
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                }
            }
            Directory.Delete(dir, true);
        }
    }

    public class BLE112ClassTests
    {
        private static string Trailer(int length)
        {
            // For example, a length of 15 gives "(00000015)".
            return string.Format("({0:D8})", length);
        }

        [Fact]
        public void Start_WaitsForConnection()
        {
            using (Session s = new Session())
            {
                Assert.NotNull(s.WaitFor(BLEEventType.STATUS, "CONNECT_WAITING", 0));
            }
            //Windowsの既定のような15文字のコンピュータ名でも開始できる（ホスト名はこのスレッドでだけ変える）
            Exception error = null;
            // unshare acts on the calling thread only. The hostname change therefore stays inside
            // this thread, and its exceptions are captured so the test thread can assert on them.
            Thread thread = new Thread(() =>
            {
                try
                {
                    Assert.Equal(0, unshare(0x04000000));   //CLONE_NEWUTS
                    // The length of 15 is the character count of the name passed.
                    Assert.Equal(0, sethostname("DESKTOP-ABC1234", (IntPtr)15));
                    using (Session s = new Session())
                    {
                        Assert.NotNull(s.WaitFor(BLEEventType.STATUS, "CONNECT_WAITING", 0));
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.Start();
            thread.Join();
            Assert.Null(error);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int unshare(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int sethostname(string name, IntPtr length);

        [Fact]
        public void Login_ByThreePartIdOrEomUser()
        {
            using (Session s = new Session())
            {
                s.Connect();
                Assert.NotNull(s.WaitFor(BLEEventType.STATUS, "CONNECTED"));
                //接続パラメータが変わっても受信を続ける
                s.Send("update", "data 34.hanako.xyz", "end EOM_USER");
                Assert.NotNull(s.WaitFor(BLEEventType.LOGIN_USER, "34.hanako.xyz"));
            }
            using (Session s = new Session())
            {
                s.Send("connect 12.taro");
                // An id with only two parts must not log in, so no LOGIN_USER may arrive within 6
                // seconds.
                Assert.Null(s.WaitFor(BLEEventType.LOGIN_USER, null, 6));
            }
        }

        [Fact]
        public void Text_WithEomOrSizeTrailer()
        {
            using (Session s = new Session())
            {
                s.Connect();
                string text = "こんにちは、音声入力のテストです。";
                s.Send("data " + text, "end EOM");
                Assert.NotNull(s.WaitFor(BLEEventType.TRANSFER, text));
                // The five characters take 3 UTF-8 bytes each, so the trailer is "(00000015)". The
                // expected TRANSFER message is the text without the trailer.
                s.Send("data 受信テスト" + Trailer(Encoding.UTF8.GetByteCount("受信テスト")), "end EOM_C");
                Assert.NotNull(s.WaitFor(BLEEventType.TRANSFER, "受信テスト"));
            }
        }

        [Fact]
        public void Image_WithSizeTrailer()
        {
            string path = Path.GetTempFileName();
            // 300 arbitrary bytes, each i*7 truncated to a byte, so the received Binary can be
            // compared byte for byte. The trailer is then "(00000300)".
            byte[] jpeg = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(path, jpeg);
            using (Session s = new Session())
            {
                s.Connect();
                s.Send("file " + path, "data " + Trailer(jpeg.Length), "end EOM_IMAGE");
                BLEEventArgs image = s.WaitFor(BLEEventType.IMAGE, null);
                Assert.NotNull(image);
                Assert.Equal(jpeg, image.Binary);
            }
            File.Delete(path);
        }

        [Fact]
        public void Disconnect_ByPhoneDropOrUnplug()
        {
            using (Session s = new Session())
            {
                s.Connect();
                s.Send("end EOM_DISCONNECT");
                // An EOM_DISCONNECT message from the phone reports DISCONNECTED_DEVICE.
                Assert.NotNull(s.WaitFor(BLEEventType.STATUS, "DISCONNECTED_DEVICE"));
            }
            using (Session s = new Session())
            {
                s.Connect();
                s.Send("drop");
                // A dropped link also reports DISCONNECTED_DEVICE, and the same session then
                // accepts a fresh Connect.
                Assert.NotNull(s.WaitFor(BLEEventType.STATUS, "DISCONNECTED_DEVICE"));
                s.Connect();
                s.Send("unplug");
                // Unplugging the dongle gives DISCONNECTED rather than DISCONNECTED_DEVICE.
                Assert.NotNull(s.WaitFor(BLEEventType.STATUS, "DISCONNECTED"));
            }
        }
    }
}
