/*
 * Drives the WinLIRC plugin the way the host does, through Start for run mode and ShowPlugin for
 * setup, and where a job needs the server, plays it by listening on loopback and writing lines of
 * code, repeat count, key name and remote. Key mappings are kept as CMD elements holding
 * key|action in an XML file beside the executable. The constructor deletes that file and the log
 * and resets Connection's statics, so each test starts as a new process. Dispose closes the setup
 * window and both sockets so the next test can bind the port again. Send and WaitFor pump the
 * message loop so work handed to the form runs on the test thread.
 */
namespace WINLIRC_PLUGIN.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml;
    using MediaPortal.GUI.Library;
    using Xunit;
    using MPAction = MediaPortal.GUI.Library.Action;

    // One test a job, through the plugin as the host joins it; where a job needs the WinLIRC
    // server, the test plays it on 127.0.0.1:8765.
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// The settings and log are read back from this folder, the one the host scans for plugin
        /// DLLs.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "plugins", "process");
        static readonly string Xml = Path.Combine(Folder, "WinLIRC_Plugin.xml");
        static readonly string Log = Path.Combine(Folder, "WinLIRC_Plugin.txt");
        /// <summary>
        /// xUnit builds the class once per test, so every test gets its own Plugin.
        /// </summary>
        readonly Plugin plugin = new Plugin();
        TcpListener server;
        Socket peer;

        public PluginTests()
        {
            Directory.CreateDirectory(Folder);
            // File.Delete does not throw when the file is absent, so a first run is fine.
            File.Delete(Xml);
            File.Delete(Log);
            NewProcess();
            Control.CheckForIllegalCrossThreadCalls = true; // as under a debugger: a control used from another thread throws
        }

        public void Dispose()
        {
            // Turned off so a test that enables logging does not leave it on for the next.
            Logging.enabled = false;
            // Stays null when a test never opens setup.
            if (Connection.wnd != null)
                Connection.wnd.Dispose();
            if (peer != null)
                peer.Close();
            // Frees port 8765; without this the next test's Listen would fail to bind.
            if (server != null)
                server.Stop();
        }

        // Connection keeps its state in statics: put back what a new host process starts with.
        static void NewProcess()
        {
            ((ManualResetEvent)typeof(Connection).GetField("connectDone", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Reset();
            Connection.configmode = false;
        }

        void Listen()
        {
            // 8765 is WinLIRC's usual port; binding to loopback keeps it local.
            server = new TcpListener(IPAddress.Loopback, 8765);
            server.Start();
        }

        void Send(string line)
        {
            // AcceptSocket blocks until the plugin has connected, so the first Send also waits for
            // that.
            if (peer == null)
                peer = server.AcceptSocket();
            peer.Send(Encoding.ASCII.GetBytes(line + "\n"));
            // Six rounds of 50 ms give each line about 300 ms to be handled before the next is
            // written.
            for (int i = 0; i < 6; i++) // one message a receive, while the form's thread runs what is sent to it
            {
                Thread.Sleep(50);
                Application.DoEvents();
            }
        }

        static void WaitFor(Func<bool> done)
        {
            // At most 100 rounds of 50 ms, about 5 seconds, before giving up.
            for (int i = 0; i < 100 && !done(); i++)
            {
                Thread.Sleep(50);
                Application.DoEvents();
            }
            // Checked once more so a timeout fails the test instead of passing silently.
            Assert.True(done());
        }

        static bool Returns(ThreadStart job)
        {
            // A background thread cannot keep the test process alive if the job never returns.
            Thread thread = new Thread(job) { IsBackground = true };
            thread.Start();
            // False when the job is still running after 5 seconds, which the tests treat as a
            // hang.
            return thread.Join(5000);
        }

        static void Click(string button)
        {
            ((Button)Connection.wnd.Controls[button]).PerformClick();
        }

        static List<string> Keys()
        {
            // Items come in list order, the same index order as Connection.CommandTable.
            return Connection.wnd.IRcommands.Items.Cast<string>().ToList();
        }

        static void WriteSettings(params string[] commands)
        {
            // WriteSettings("UP|ACTION_MOVE_UP", "RED|") writes
            // <WINLIRC_PLUGIN_SETTINGS><CMD>UP|ACTION_MOVE_UP</CMD><CMD>RED|</CMD></WINLIRC_PLUGIN_SETTINGS>;
            // the text is not escaped.
            File.WriteAllText(Xml, "<WINLIRC_PLUGIN_SETTINGS>" + string.Concat(commands.Select(c => "<CMD>" + c + "</CMD>")) + "</WINLIRC_PLUGIN_SETTINGS>");
        }

        // Opens setup, connected, with the given mappings loaded through the Load button
        void LoadInSetup(params string[] commands)
        {
            WriteSettings(commands);
            // The listener must be up before ShowPlugin so setup connects.
            Listen();
            plugin.ShowPlugin();
            Click("btn_load");
        }

        [Fact]
        public void RunModeSendsTheMappedActionOfAKeyDownOnly()
        {
            // Expected: the UP repeat is skipped, RED is unmapped, BLUE is unknown and NEW names
            // no action of this host, so only UP and OK send.
            WriteSettings("UP|ACTION_MOVE_UP", "RED|", "NEW|ACTION_OF_A_NEWER_HOST", "OK|ACTION_SELECT_ITEM");
            List<MPAction.ActionType> sent = new List<MPAction.ActionType>();
            GUIGraphicsContext.OnAction = action => { lock (sent) sent.Add(action.Type); };
            Listen();
            ((IPlugin)plugin).Start();

            Send("0000000000000001 00 UP myremote");
            Send("0000000000000001 01 UP myremote");
            Send("0000000000000002 00 RED myremote");
            Send("0000000000000003 00 BLUE myremote");
            Send("0000000000000005 00 NEW myremote");
            Send("0000000000000004 00 OK myremote");

            // Waits for two actions, then requires exactly those two in order.
            WaitFor(() => { lock (sent) return sent.Count >= 2; });
            Assert.Equal("ACTION_MOVE_UP ACTION_SELECT_ITEM", string.Join(" ", sent));
        }

        [Fact]
        public void SetupOpensConnectedWithEveryActionSorted()
        {
            Listen();
            plugin.ShowPlugin();

            // A pending connection shows setup connected on opening.
            Assert.True(server.Pending());
            Assert.Equal(Enum.GetNames(typeof(MPAction.ActionType)).OrderBy(name => name), Connection.wnd.MPCommands.Items.Cast<string>());
        }

        [Fact]
        public void LearnAddsEachKeyDownOnceAndLeavesThemUnmapped()
        {
            LoadInSetup("OLD|ACTION_PLAY");
            // The first click starts learning and clears the loaded keys; Save stays off
            // meanwhile.
            Click("Button_Learn");
            Assert.Empty(Keys());
            Assert.False(Connection.wnd.Controls["Btn_Save"].Enabled);
            bool redrawn = false;
            Connection.wnd.IRcommands.Invalidated += delegate { redrawn = true; };

            Send("0000000000000001 00 UP myremote");
            Send("0000000000000001 01 UP myremote");
            Send("0000000000000002 00 RED myremote");
            // A second key-down of UP must not add it again.
            Send("0000000000000001 00 UP myremote");
            Send("0000000000000003 00 GREEN myremote");
            WaitFor(() => Keys().Contains("GREEN"));
            // The second click ends learning.
            Click("Button_Learn");

            Assert.True(redrawn); // the window shows the keys as they are learned
            Assert.Equal(new[] { "UP", "RED", "GREEN" }, Keys());
            // Each learned key starts with an empty mapping; the loaded OLD mapping is gone.
            Assert.Equal(new[] { "", "", "" }, Connection.CommandTable.Cast<string>());
            Assert.True(Connection.wnd.Controls["Btn_Save"].Enabled);
        }

        [Fact]
        public void MapStoresTheActionOfAKeyAndSelectsItBack()
        {
            LoadInSetup("UP|ACTION_MOVE_UP", "RED|", "GREEN|");
            Settings wnd = Connection.wnd;

            wnd.IRcommands.SelectedIndex = 1;
            // Choosing an action stores it at the selected key's index in CommandTable.
            wnd.MPCommands.SelectedItem = "ACTION_PLAY";
            Assert.Equal("ACTION_PLAY", Connection.CommandTable[1]);

            wnd.IRcommands.SelectedIndex = 0;
            Assert.Equal("ACTION_MOVE_UP", wnd.MPCommands.SelectedItem);
            wnd.IRcommands.SelectedIndex = 2;
            // A key with no mapping leaves no action selected.
            Assert.Equal(-1, wnd.MPCommands.SelectedIndex);
        }

        [Fact]
        public void SaveWritesEachKeyWithItsAction()
        {
            LoadInSetup("UP|", "RED|");
            Connection.wnd.IRcommands.SelectedIndex = 0;
            Connection.wnd.MPCommands.SelectedItem = "ACTION_MOVE_UP";
            Click("Btn_Save");

            XmlDocument saved = new XmlDocument();
            saved.Load(Xml);
            Assert.Equal("WINLIRC_PLUGIN_SETTINGS", saved.DocumentElement.Name);
            // Keys keep list order and an unmapped key keeps its trailing bar.
            Assert.Equal(new[] { "UP|ACTION_MOVE_UP", "RED|" }, saved.GetElementsByTagName("CMD").Cast<XmlNode>().Select(node => node.InnerText));
        }

        [Fact]
        public void LoadReadsTheKeysAndTheirMappings()
        {
            LoadInSetup("UP|ACTION_MOVE_UP", "RED|");

            Assert.Equal(new[] { "UP", "RED" }, Keys());
            Assert.Equal(new[] { "ACTION_MOVE_UP", "" }, Connection.CommandTable.Cast<string>());
        }

        [Fact]
        public void DebugLogAppendsADatedLine()
        {
            Logging.enabled = true;
            Listen();
            plugin.ShowPlugin();

            DateTime now = DateTime.Now;
            // Day and month are concatenated as plain ints, so they carry no leading zero.
            Assert.Contains(File.ReadAllLines(Log), line => line.StartsWith(now.Day + "." + now.Month + "." + now.Year + "  ")
                && line.EndsWith(" - Plugin configuration window started"));
        }

        [Fact]
        public void WithNoServerRunModeStartsAndSetupOpens()
        {
            // Start must return within 5 seconds with nothing listening.
            Assert.True(Returns(((IPlugin)plugin).Start));
            // The two calls act as separate host processes, so statics are reset between them.
            NewProcess();
            Assert.True(Returns(plugin.ShowPlugin));
            // Setup still lists every action even without a server.
            Assert.Equal(Enum.GetNames(typeof(MPAction.ActionType)).Length, Connection.wnd.MPCommands.Items.Count);
        }
    }
}
