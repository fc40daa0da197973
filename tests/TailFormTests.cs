/*
 * Drives the TailForm window and its Tail helper from the test thread. Window builds the form on
 * an STA background thread that runs its message loop. Every read and call goes through
 * Form.Invoke so it runs on that thread, and private controls and handlers are reached by name
 * through reflection. One Window serves the whole class, so tests share the form and whatever it
 * last showed. RunToEnd presses START through the mouse-up handler, then polls until the button is
 * enabled again, the result is final and no part is still loading or running.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using WinTail;
using Xunit;

namespace Tests
{
    /// <summary>
    /// TailForm as Main creates it, running on a thread of its own under Xvfb.
    /// </summary>
    public sealed class Window
    {
        public TailForm Form;
        public string[] OpenedFruList;

        public Window()
        {
            // The form reads the device while it is built, as the platform check below shows, so
            // the defaults are set first.
            DiagRun.Device();
            var created = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                // The form and its FRU list are captured before Application.Run, and created is
                // set only then, so the constructor returns with Form assigned.
                Form = new TailForm();
                OpenedFruList = Field<ListBox>("LogList").Items.Cast<string>().ToArray();
                created.Set();
                Application.Run(Form);
            });
            // A background thread, so the message loop does not keep the test process alive.
            ui.IsBackground = true;
            // Windows Forms controls need a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            created.WaitOne();
        }

        public T Do<T>(Func<T> action)
        {
            // Invoke runs the delegate on the UI thread and waits; its result comes back as object
            // and is cast.
            return (T)Form.Invoke(action);
        }

        public T Field<T>(string name)
        {
            // Finds an instance field, public or not, by name. A missing name makes GetField
            // return null and GetValue throw.
            return (T)typeof(TailForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Form);
        }

        /// <summary>
        /// Calls a handler on the window's thread, as the control's event does.
        /// </summary>
        public void Raise(string handler, object sender, EventArgs e)
        {
            // Picks the overload whose second parameter is the exact runtime type of e, so mouse
            // handlers need a MouseEventArgs.
            Do(() => typeof(TailForm).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(object), e.GetType() }, null).Invoke(Form, new[] { sender, e }));
        }

        /// <summary>
        /// Row 0 is the carrier and rows 1 to 4 are the channels, as the Rows checks show.
        /// </summary>
        public string[] Rows { get { return Do(() => Field<ListBox>("statusbox1").Items.Cast<object>().Select(o => o.ToString()).ToArray()); } }

        public string Result { get { return Do(() => Field<Label>("Result").Text); } }

        /// <summary>
        /// Presses START and waits for every part to end; gives the Overall Result texts in the
        /// order they were seen, the last one a tick after the end.
        /// </summary>
        public string[] RunToEnd()
        {
            // A single left click at 0,0 is what the handler is given.
            Raise("startTailButton_MouseUp", Field<Button>("startTailButton"), new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            var seen = new System.Collections.Generic.List<string>();
            DiagRun.WaitFor(() =>
            {
                string result = Result;
                // Records only changes, so a value that lasts many polls is listed once.
                if (seen.LastOrDefault() != result) seen.Add(result);
                // In the glue's results, 2 is Run and 3 is Load; parts 0 to 4 must all be out of
                // both.
                return Do(() => Field<Button>("startTailButton").Enabled && (Result == "PASS" || Result == "FAIL")
                    && !Enumerable.Range(0, 5).Select(Form.oGlue.SemGetResults).Any(r => r == 2 || r == 3));
            });
            // Waits 1.2 seconds so that a later change of the text is caught as the last entry.
            Thread.Sleep(1200);
            if (seen.Last() != Result) seen.Add(Result);
            return seen.ToArray();
        }

        public void Select(int fru)
        {
            // Clearing the selection first makes setting fru raise the change even when that row
            // was already selected.
            Do(() => Field<ListBox>("LogList").SelectedIndex = -1);
            Do(() => Field<ListBox>("LogList").SelectedIndex = fru);
        }

        public int[] Find(params string[] buttons)
        {
            return buttons.Select(b =>
            {
                // Any name other than NEXT calls the PREV handler. Each press reports where the
                // selection in the log box starts afterwards.
                Raise(b == "NEXT" ? "NextButton_Click" : "prevbutton_Click", null, EventArgs.Empty);
                return Do(() => Field<TextBox>("tailFileContentsTextbox").SelectionStart);
            }).ToArray();
        }
    }

    [Collection("diag")]
    public class TailFormTests : IClassFixture<Window>
    {
        readonly Window window;

        public TailFormTests(Window window) { this.window = window; }

        static ServiceControllerStatus Status(string service)
        {
            return new ServiceController { ServiceName = service }.Status;
        }

        [Fact]
        public void TheWindowOpensWithItsTitleVersionAndFruList()
        {
            Assert.Equal("K2 Summit/Solo Diagnostics 9.5.5.2258.Diags", window.Do(() => window.Form.Text));
            Assert.Equal(typeof(DiagGlue).Assembly.GetName().Version.ToString(), window.Do(() => window.Field<ToolStripStatusLabel>("lGluemsg").Text));
            // The FRU list the form holds now equals the one it had when built.
            Assert.Equal(window.Form.FRUList, window.OpenedFruList);
            Assert.Equal(new[] { "RTS Memory", "PCI Bus", "Genlock Reference", "Audio Crosspoint" }, window.Do(() => window.Field<CheckedListBox>("CarrierTests").Items.Cast<string>().ToArray()));
            // Opening the window leaves both services stopped.
            Assert.Equal(ServiceControllerStatus.Stopped, Status("IxmeZo AppService"));
            Assert.Equal(ServiceControllerStatus.Stopped, Status("statussvr"));

            // Platform 101 changes the title. The second form is built on the UI thread and
            // disposed at once.
            DiagRun.Device(platform: "101");
            Assert.Equal("K2 Solo Diagnostics 9.5.5.2258.Diags", window.Do(() =>
            {
                using (var solo = new TailForm()) return solo.Text;
            }));
        }

        static Exception Open()
        {
            Exception error = null;
            // Builds and disposes a form on a fresh STA thread. An exception on that thread is
            // captured so the test can see it.
            var ui = new Thread(() => { try { new TailForm().Dispose(); } catch (Exception e) { error = e; } });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // The one-minute limit fails a window that hangs while opening, instead of stalling
            // the run.
            Assert.True(ui.Join(60000), "the window did not open");
            return error;
        }

        [Fact]
        public void AServiceThatIsNotInstalledOrDoesNotStopLetsTheWindowOpen()
        {
            try
            {
                // One service reports not installed, then not stopping; the window must open in
                // both cases.
                Environment.SetEnvironmentVariable("SERVICES_NOT_INSTALLED", "IxmeZo AppService");
                Assert.Null(Open());
                Environment.SetEnvironmentVariable("SERVICES_NOT_INSTALLED", null);
                Environment.SetEnvironmentVariable("SERVICES_NOT_STOPPING", "IxmeZo AppService");
                Assert.Null(Open());
            }
            finally
            {
                // Cleared in any case, so later windows see normal services.
                Environment.SetEnvironmentVariable("SERVICES_NOT_INSTALLED", null);
                Environment.SetEnvironmentVariable("SERVICES_NOT_STOPPING", null);
            }
        }

        [Fact]
        public void AQuestionIsAskedOnceAndItsAnswerHandedBack()
        {
            // The timer is off, so only the tick raised below shows the question.
            window.Do(() => window.Field<System.Windows.Forms.Timer>("timer1").Enabled = false);
            window.Form.oGlue.SemSetPrompt(1, 1, "Is the loopback cable fitted?");
            // The dialog blocks the tick on the UI thread. This thread looks for a window titled
            // "Question" for up to ten seconds and closes it with Yes through Invoke.
            var answering = new Thread(() =>
            {
                for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(100))
                {
                    Form box = window.Do(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Question"));
                    if (box == null) continue;
                    box.Invoke((Action)(() => box.DialogResult = DialogResult.Yes));
                    return;
                }
            });
            answering.Start();
            // Returns only once the dialog has closed.
            window.Raise("timer1_Tick", null, EventArgs.Empty);
            answering.Join();
            // Once answered, the prompt for part 1 reads 2 and holds the answer text "Yes".
            Assert.Equal(2, window.Form.oGlue.SemGetPrompt(1));
            Assert.Equal("Yes", window.Form.oGlue.GetPromptMessage(1));
        }

        [Fact]
        public void ArchiveReportsTheSystemInfoWhileTheResultBlinks()
        {
            // The serial number under [serial] is expected in diag.log, with the label and spacing
            // shown below.
            File.WriteAllText(@"c:\profile\config\mfginfo.ini", "[serial]\nSN42\n");
            window.Form.oGlue.SemSetResults(99, 5);
            // Archiving goes on to start zip.exe, which this machine lacks.
            Record.Exception(() => window.Raise("ArchiveButton_MouseUp", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            Assert.Contains("Serial Number:  SN42\n", DiagRun.Log("diag.log"));
        }

        [Fact]
        public void StartRunsTheDiagnosticsToPassOrFail()
        {
            // Three channels fitted and altFpga set to "codec". The status bar then shows "std"
            // for media and "alt" for codec.
            DiagRun.Device(channels: "1,2,3", altFpga: "codec");
            // The last two result texts seen are RUN, then PASS.
            Assert.Equal(new[] { "RUN", "PASS" }, window.RunToEnd().Reverse().Take(2).Reverse());
            Assert.Equal(new[] { "pass", "pass", "pass", "pass", "empty" }, window.Rows);
            Assert.Equal(new[] { "std", "alt" }, window.Do(() => new[] { window.Field<ToolStripStatusLabel>("lMediamsg").Text, window.Field<ToolStripStatusLabel>("lCodecmsg").Text }));

            // Timecode fails on every fitted channel. The carrier test list is cleared to check
            // that START fills it again with four items.
            DiagRun.Device(channels: "1,2,3", fail: "Timecode");
            window.Do(() => { window.Field<CheckedListBox>("CarrierTests").Items.Clear(); return 0; });
            Assert.Equal("FAIL", window.RunToEnd().Last());
            // The carrier passes, the three fitted channels fail and channel 4 stays empty.
            Assert.Equal(new[] { "pass", "fail", "fail", "fail", "empty" }, window.Rows);
            Assert.Equal("ReStart", window.Do(() => window.Field<Button>("startTailButton").Text));
            Assert.Equal(4, window.Do(() => window.Field<CheckedListBox>("CarrierTests").Items.Count));
        }

        [Fact]
        public void ASelectedLogIsShownAndFollowed()
        {
            File.WriteAllText(DiagRun.LogPath("carrier.log"), "carrier line 1\n");
            // Row 1 shows carrier.log; an append shows up within five seconds without selecting
            // the row again.
            window.Select(1);
            Assert.Equal("carrier line 1\n", window.Do(() => window.Field<TextBox>("tailFileContentsTextbox").Text));
            File.AppendAllText(DiagRun.LogPath("carrier.log"), "carrier line 2\n");
            DiagRun.WaitFor(() => window.Do(() => window.Field<TextBox>("tailFileContentsTextbox").Text) == "carrier line 1\ncarrier line 2\n", 5);
        }

        int[] ShowFailures()
        {
            // Each expected position is IndexOf plus 2, which skips the letter and space to land
            // on FAILED. For example, "a FAILED" at 0 gives 2.
            File.WriteAllText(DiagRun.LogPath("carrier.log"), "a FAILED\nb PASSED\nc FAILED\nd FAILED\n");
            window.Select(1);
            string text = window.Do(() => window.Field<TextBox>("tailFileContentsTextbox").Text);
            return new[] { text.IndexOf("a FAILED") + 2, text.IndexOf("c FAILED") + 2, text.IndexOf("d FAILED") + 2 };
        }

        [Fact]
        public void NextAndPrevSelectEachFailedDownAndUp()
        {
            int[] at = ShowFailures();
            // NEXT three times goes down the failures in order.
            Assert.Equal(at, window.Find("NEXT", "NEXT", "NEXT"));
            // The selection covers the six letters of FAILED.
            Assert.Equal(6, window.Do(() => window.Field<TextBox>("tailFileContentsTextbox").SelectionLength));
            // Selecting the log again starts the search over, and PREV then goes up from the last
            // failure.
            ShowFailures();
            Assert.Equal(at.Reverse(), window.Find("PREV", "PREV", "PREV"));
        }

        [Fact]
        public void TurningBackFindsTheNeighbouringFailed()
        {
            int[] at = ShowFailures();
            // After two NEXTs, PREV gives the failure before the current one (a), and NEXT then
            // returns to c.
            Assert.Equal(new[] { at[0], at[1], at[0], at[1] }, window.Find("NEXT", "NEXT", "PREV", "NEXT"));
        }

        [Fact]
        public void LoadAndBootErrorsAreReportedAndFailTheRun()
        {
            // Load error 2 is logged with its text; code 9 has none, so it is logged as unknown
            // with its number.
            DiagRun.Device(channels: "1", rtsError: "2");
            Assert.Equal("FAIL", window.RunToEnd().Last());
            Assert.Contains("Error loading RTS images: \n  Error:RTS image checksum mismatch\n", DiagRun.Log("diag.log"));

            DiagRun.Device(channels: "1", rtsError: "9");
            Assert.Equal("FAIL", window.RunToEnd().Last());
            Assert.Contains("Unknown Error: \n  Error:9\n", DiagRun.Log("diag.log"));

            // bootStop "2:3" stops channel 2 from booting. The carrier and channel 1 pass, channel
            // 2 fails, and the log names the stage where it stopped.
            DiagRun.Device(channels: "1,2", bootStop: "2:3");
            Assert.Equal("FAIL", window.RunToEnd().Last());
            Assert.Equal(new[] { "pass", "pass", "fail", "empty", "empty" }, window.Rows);
            Assert.Contains("ERROR: Channel 2 did not appear to boot. died at stage: diagnostics image start.\n", DiagRun.Log("diag.log"));
        }

        [Fact]
        public void TailHandsOnEachAdditionOnce()
        {
            string file = Path.Combine(Programs.NewFolder(), "grows.log");
            var handed = new System.Text.StringBuilder();
            var tail = new Tail(file);
            tail.MoreData += (o, data) => { lock (handed) handed.Append(data); };
            // Started before the file exists, it hands on nothing.
            tail.Start();
            Assert.Equal("", handed.ToString());
            File.WriteAllText(file, "one\n");
            DiagRun.WaitFor(() => { lock (handed) return handed.ToString() == "one\n"; }, 5);
            // A second Start hands on the file from its beginning again before returning, so
            // "one\n" now appears twice.
            tail.Start();
            Assert.Equal("one\n", handed.ToString().Substring(4));
            File.AppendAllText(file, "two\n");
            File.AppendAllText(file, "three\n");
            // Each append is handed on once, in order.
            DiagRun.WaitFor(() => { lock (handed) return handed.ToString() == "one\none\ntwo\nthree\n"; }, 5);
            tail.Stop();
            File.AppendAllText(file, "four\n");
            // Gives a stopped tail 600 ms in which it must hand on nothing more.
            Thread.Sleep(600);
            Assert.Equal("one\none\ntwo\nthree\n", handed.ToString());
        }
    }
}
