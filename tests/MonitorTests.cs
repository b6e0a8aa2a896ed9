/*
 * Drives the monitor window end to end: each test builds and shows a frmMonitor, sends captures
 * through the CaptureSender helpers, then pumps the message loop with Until until labels, combo
 * boxes, the console list or the browser reach the expected state. Controls are looked up by name
 * anywhere in the form's control tree, so renaming a designer control breaks every test that reads
 * it. The constructor clears the saved value lists before each start, and Dispose presses Exit
 * unless the form is already disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using CaptureSender;

namespace SyvoVik {
    // Each test drives a real frmMonitor, as Main creates it, inside the loopback-only network namespace.
    // The close command stops every listener on the host, so the tests run one at a time.
    public class MonitorTests : IDisposable {
        /// <summary>
        /// The four value files, in the same order as the combo boxes listed in the last test.
        /// </summary>
        static readonly string[] Lists = { "monitor_on_server.txt", "monitor_on_clientip.txt", "monitor_on_user.txt", "monitor_on_aspx.txt" };
        frmMonitor form;

        public MonitorTests() {
            // As under a debugger: a control touched from another thread throws.
            Control.CheckForIllegalCrossThreadCalls = true;
            // Deleting them makes every test start without values saved by an earlier test's Exit.
            foreach (string list in Lists) {
                File.Delete(list);
            }
            form = Start();
        }

        public void Dispose() {
            if (!form.IsDisposed) {
                Exit();
            }
        }

        [Fact]
        public void StartShowsCapturesOneATickAndLogsThem() {
            Assert.Equal("ASPNET Monitor", form.Text);
            Assert.Equal(new[] { "Monitor", "Monitor Setting", "Console" }, ((TabControl)Find("tabControl1")).TabPages.Cast<TabPage>().Select(p => p.Text));
            string first = Program.Send("web1", "127.0.0.10", "alice", "/default.aspx", "<p>one</p>");
            string second = Program.Send("web2", "127.0.0.20", "bob", "/orders.aspx", "<p>two</p>");

            // Waiting for any server and then requiring web1 checks that the captures are shown
            // one after the other, not just the latest.
            Until(() => Find("lblServer").Text != "");
            AssertShown("web1", "127.0.0.10", "alice", "/default.aspx", first);
            Until(() => Find("lblServer").Text == "web2");
            AssertShown("web2", "127.0.0.20", "bob", "/orders.aspx", second);
            // The console lists newest first, so its last line is the oldest entry, the start
            // message.
            Assert.Matches(@"^\[\d\d:\d\d:\d\d\]Listener Started \.\.\.$", ConsoleLines().Last());

            // A monitor closing on this host ends this listener too, which logs it while its Console is shown.
            ((TabControl)Find("tabControl1")).SelectedIndex = 2;
            // The close command is the upper-cased host name followed by @CLOSE, sent to the same
            // group and port as captures.
            Program.Multicast(Dns.GetHostName().Trim().ToUpper() + "@CLOSE");
            Until(() => ConsoleLines()[0].EndsWith("]Listener thread finished..."));
            ((TabControl)Find("tabControl1")).SelectedIndex = 0;
        }

        [Fact]
        public void KnownValuesJoinTheirListsOnceAndSkipEmptyOnes() {
            Program.Send("web1", "127.0.0.10", "alice", "/a.aspx", "");
            Program.Send("web1", "127.0.0.20", "", "/b.aspx", "");
            // The second capture has an empty user, so cmbUser should gain nothing from it.
            Until(() => Find("lblASPX").Text == "/b.aspx");

            // web1 arrived twice but must appear once.
            Assert.Equal(new[] { "All", "web1" }, Items("cmbServer"));
            Assert.Equal(new[] { "127.0.0.10", "127.0.0.20", "All" }, Items("cmbClientIP"));
            Assert.Equal(new[] { "alice", "All" }, Items("cmbUser"));
            Assert.Equal(new[] { "/a.aspx", "/b.aspx", "All" }, Items("cmbASPX"));
        }

        [Fact]
        public void MonitorFilterNavigatesOnlyOnMatchingCaptures() {
            string chosen = Program.Send("web1", "127.0.0.10", "alice", "/a.aspx", "");
            // Waiting for this navigation first makes chosen the page shown when the filter is
            // set.
            Until(() => Browser().Text == chosen);
            ((ComboBox)Find("cmbServer")).SelectedItem = "web1";

            Program.Send("web2", "127.0.0.20", "bob", "/b.aspx", "");
            Until(() => Find("lblServer").Text == "web2");
            // The web2 capture updated the labels but, not matching the server filter, left the
            // browser alone.
            Assert.Equal(chosen, Browser().Text);
            string match = Program.Send("web1", "127.0.0.30", "carol", "/c.aspx", "");
            Until(() => Browser().Text == match);
            Until(() => Find("lblMonitorOn").Text == "Server:web1,ClientIP:All,User:All,ASPX:All");

            ((ComboBox)Find("cmbServer")).SelectedItem = "All";
            string any = Program.Send("web2", "127.0.0.20", "bob", "/b.aspx", "");
            Until(() => Browser().Text == any);
            // Only web addresses are navigated to.
            Program.Multicast(chosen.Replace("http://", "file://"));
            // The previous capture had user bob, so alice here proves the file address was taken
            // in.
            Until(() => Find("lblUser").Text == "alice");
            Assert.Equal(any, Browser().Text);
        }

        [Fact]
        public void StatisticCountsCapturesAndWrapsTheCursor() {
            int start = form.mnIndex;
            // mnIndex moves on a timer; waiting for it to change starts the test just after a
            // move, so column is still the cursor when the capture arrives.
            Until(() => form.mnIndex != start);
            int column = form.mnIndex;
            Program.Send("web1", "127.0.0.10", "alice", "/a.aspx", "");
            Until(() => (int)form.mGridData[column] == 2);

            // A value planted two columns ahead must be zero once the cursor steps one column:
            // with column 10, slot 12 is cleared when mnIndex becomes 11.
            form.mGridData[column + 2] = 7;
            Until(() => form.mnIndex == column + 1);
            Assert.Equal(0, (int)form.mGridData[column + 2]);
            // Putting the cursor on the last column, for example 199 for a panel 400 wide, makes
            // the next step wrap to 0.
            form.mnIndex = Find("pnlGrid").ClientRectangle.Width / 2 - 1;
            Until(() => form.mnIndex == 0);
        }

        [Fact]
        public void ExitEndsTheListenerAndSavesListsForTheNextStart() {
            Program.Send("web1", "127.0.0.10", "alice", "/a.aspx", "");
            Program.Send("web2", "127.0.0.20", "bob", "/b.aspx", "");
            Until(() => Find("lblServer").Text == "web2");
            Exit();

            string[] comboBoxes = { "cmbServer", "cmbClientIP", "cmbUser", "cmbASPX" };
            // The saved lines must match these exactly, with All in the same position as in the
            // combo boxes.
            string[][] values = { new[] { "All", "web1", "web2" }, new[] { "127.0.0.10", "127.0.0.20", "All" }, new[] { "alice", "All", "bob" }, new[] { "/a.aspx", "/b.aspx", "All" } };
            for (int i = 0; i < Lists.Length; i++) {
                Assert.Equal(values[i], File.ReadAllLines(Lists[i]));
            }
            // A fresh form reads the files back into its combo boxes.
            form = Start();
            for (int i = 0; i < Lists.Length; i++) {
                Assert.Equal(values[i], Items(comboBoxes[i]));
            }
        }

        static frmMonitor Start() {
            frmMonitor started = new frmMonitor();
            started.Show();
            return started;
        }

        // Presses Exit and waits for the close command to end the listener thread.
        void Exit() {
            // The private thread is read before the click, while the form still holds it.
            Thread listener = (Thread)typeof(frmMonitor).GetField("mListnerThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            ((Button)Find("btnExit")).PerformClick();
            Assert.True(listener.Join(15000), "listener still running");
        }

        void AssertShown(string server, string clientIP, string user, string aspx, string address) {
            Assert.Equal(new[] { server, clientIP, user, aspx, address },
                new[] { Find("lblServer").Text, Find("lblClientIP").Text, Find("lblUser").Text, Find("lblASPX").Text, Browser().Text });
            // Dots are escaped so the client IP matches literally in the pattern.
            Assert.Matches(@"^\[\d\d:\d\d:\d\d\]Client IP:" + clientIP.Replace(".", @"\.") + "$", ConsoleLines()[1]);
            Assert.Equal(address, ConsoleLines()[0]);
        }

        Control Find(string name) {
            // Single fails the test when a name matches no control or several.
            return form.Controls.Find(name, true).Single();
        }

        Control Browser() {
            return Find("gbMonitor").Controls.OfType<AxSHDocVw.AxWebBrowser>().Single();
        }

        string[] Items(string comboBox) {
            return ((ComboBox)Find(comboBox)).Items.Cast<string>().ToArray();
        }

        string[] ConsoleLines() {
            return ((ListBox)Find("lstConsole")).Items.Cast<string>().ToArray();
        }

        // Runs the form's message loop, and so its timers, until done holds.
        static void Until(Func<bool> done) {
            // DoEvents runs the form's queued messages and timer ticks on this thread; the sleep
            // keeps the loop from spinning.
            DateTime deadline = DateTime.Now.AddSeconds(15);
            while (!done()) {
                Assert.True(DateTime.Now < deadline, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
