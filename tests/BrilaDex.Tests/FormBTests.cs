/*
 * Starts BrilaDex through its own entry point on a second thread and waits until the window is
 * found by title and the FormB object is in Application.OpenForms. The tests then send packets,
 * through MessageSender or as hand-built WM_COPYDATA structures, and read the list box back. One
 * window serves every test in the class through IClassFixture and is closed on Dispose. Lines pile
 * up over a test, so checks index by the running line count.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrilaDex.Interop;
using BrilaDex.Messaging;
using Xunit;

namespace BrilaDex.Tests
{
    /// <summary>
    /// 以程式本身的進入點啟動 BrilaDex，測試結束時關閉視窗
    /// </summary>
    public class BrilaDexWindow : IDisposable
    {
        public readonly IntPtr Target;
        public readonly FormB Form;
        /// <summary>
        /// Invoke passes no arguments, so the entry point must take no parameters.
        /// </summary>
        readonly Thread ui = new Thread(() => typeof(FormB).Assembly.EntryPoint.Invoke(null, null));

        public BrilaDexWindow()
        {
            ui.Start();
            DateTime deadline = DateTime.Now.AddSeconds(30);
            // Both are needed: the handle to send messages, and the FormB object to read its list.
            // The loop polls every 100 ms, and the Assert fails the fixture after 30 seconds.
            while ((Target = FormBTests.FindWindow(null, "ABSystem-B-BrilaDex")) == IntPtr.Zero
                || (Form = Application.OpenForms.OfType<FormB>().FirstOrDefault()) == null)
            {
                Assert.True(DateTime.Now < deadline, "BrilaDex did not start");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Close must run on the form's own thread, so it is marshalled there. Join then waits
            // for that thread to leave the entry point.
            Form.Invoke(new Action(Form.Close));
            ui.Join();
        }
    }

    /// <summary>
    /// 系統A經 WM_COPYDATA 寄來的訊息在 FormB 的清單中逐行出現
    /// </summary>
    public class FormBTests : IClassFixture<BrilaDexWindow>
    {
        [DllImport("user32.dll")]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Used instead of SendMessage so a hung window cannot block the test forever. It returns
        /// zero when sending fails or times out.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr SendMessageTimeout(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam,
            uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        readonly BrilaDexWindow window;

        public FormBTests(BrilaDexWindow window)
        {
            this.window = window;
        }

        /// <summary>
        /// 在 FormB 自己的執行緒上讀清單，等到至少 count 行
        /// </summary>
        string[] WaitForLines(int count)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);
            string[] lines;
            // Items are read on the form's thread. The loop polls every 50 ms for up to 10
            // seconds, and the exact-count Assert afterwards also fails on extra lines.
            while ((lines = (string[])window.Form.Invoke(new Func<string[]>(() =>
                window.Form.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray()))).Length < count
                && DateTime.Now < deadline)
            {
                Thread.Sleep(50);
            }
            Assert.Equal(count, lines.Length);
            return lines;
        }

        [Fact]
        public void ReceivesCommandsAndTextsAndRejectsBadPackets()
        {
            // The app id 7 shows up as dwData in each logged line.
            Assert.True(MessageSender.SendCommand(window.Target, "add,coconut,30", 7, 0x4142));
            Assert.True(MessageSender.SendMessageText(window.Target, "text:你好", 7, 0x4142));
            string[] lines = WaitForLines(2);
            Assert.Contains("add", lines[0]);
            Assert.Contains("coconut", lines[0]);
            Assert.Contains("30", lines[0]);
            Assert.Contains("你好", lines[1]);

            // The return value is not checked, since the receiver answers 0 for a rejected packet.
            // The third line must still appear.
            MessageSender.SendMessageText(window.Target, "no colon", 7, 0x4142);
            Assert.Contains("rejected", WaitForLines(3)[2]);

            byte[] payload = Encoding.UTF8.GetBytes("text:tampered");
            int headerSize = Marshal.SizeOf(typeof(PacketHeader));
            // The first header's hash is off by one. The second claims one byte more than was
            // sent: "text:tampered" is 13 bytes, cbData is 12 + 13 = 25, and a Length of 14
            // exceeds 13, so the length check fails before the hash is looked at.
            var badHeaders = new[]
            {
                new PacketHeader { Hash = Fnv1a32.Compute(payload) + 1, Magic = 0x4142, Length = payload.Length },
                new PacketHeader { Hash = Fnv1a32.Compute(payload), Magic = 0x4142, Length = payload.Length + 1 },
            };
            string[] reasons = { "rejected: Hash mismatch", "rejected: Invalid packet length" };
            for (int i = 0; i < badHeaders.Length; i++)
            {
                var cds = new COPYDATASTRUCT { dwData = new IntPtr(7), cbData = headerSize + payload.Length };
                cds.lpData = Marshal.AllocHGlobal(cds.cbData);
                Marshal.StructureToPtr(badHeaders[i], cds.lpData, false);
                Marshal.Copy(payload, 0, IntPtr.Add(cds.lpData, headerSize), payload.Length);
                // A nonzero return only means the message was delivered, even though FormB answers
                // 0. The buffer can be freed afterwards because the receiver has already read it.
                Assert.NotEqual(IntPtr.Zero, SendMessageTimeout(window.Target, 0x004A, IntPtr.Zero, ref cds, 2, 3000, out IntPtr result));
                Marshal.FreeHGlobal(cds.lpData);
                // The two rejections become the fourth and fifth lines.
                Assert.Contains(reasons[i], WaitForLines(4 + i)[3 + i]);
            }

            // After the bad packets the window still accepts input, which gives the sixth line.
            MessageSender.SendMessageText(window.Target, "text:still here", 7, 0x4142);
            Assert.Contains("still here", WaitForLines(6)[5]);
        }

        [Fact]
        public async Task SecondStartReturnsAtOnce()
        {
            // A second call to the entry point, made while the fixture's instance runs, must
            // finish within 10 seconds. WhenAny returns whichever task completes first, so Same
            // proves it was not the delay.
            Task second = Task.Run(() => typeof(FormB).Assembly.EntryPoint.Invoke(null, null));
            Assert.Same(second, await Task.WhenAny(second, Task.Delay(10000)));
        }
    }
}
