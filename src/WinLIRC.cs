namespace WINLIRC_PLUGIN
{
    using System;
    using System.Collections;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml;

    // state object for reading client data asynchronously
    internal class StateObject
    {
        public byte[] buffer = new byte[BufferSize];
        public const int BufferSize = 256;
        public StringBuilder sb = new StringBuilder();
        public Socket workSocket = null;
    }

    // Using style 2 connection class
    internal class Connection
    {
        // Raised when the plugin runs from the configuration screen; received keys
        // are then learned instead of being sent as actions
        public static bool configmode = false;

        public static ArrayList IRcommands = new ArrayList();       // a list of keys on the remote     
        public static ArrayList CommandTable = new ArrayList();     // a list of mapped remote keys
        public static XmlDocument doc = new XmlDocument();          // the xml file that the mapped results are saved in
        private const int port = 8765;                              // winlirc-server's port

        // synch objects
        private static ManualResetEvent connectDone = new ManualResetEvent(false);
        private static ManualResetEvent receiveDone = new ManualResetEvent(false);
        private static string response = string.Empty;

        
        public static Settings wnd = null;                       // Will become the reference to the settings form 
        public static Array MPcommands;                          // A list of MP commands
        public static Socket client = null;                      // The connection to winlirc, closed when the plugin stops

        // Set up the connection between mediaportal and winlirc
        public static void connect()
        {
            try
            {
                // connect to the winlirc server
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse("127.0.0.1"), port);
                client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                client.BeginConnect(remoteEP, new AsyncCallback(ConnectCallback), client);
                // Receive must not start before the socket is connected; ConnectCallback sets this
                // event once the connect attempt ends, and a refused connection goes on to the catch.
                connectDone.WaitOne();
                if (!client.Connected)
                    throw new SocketException((int)SocketError.NotConnected);

                Receive(client); // Start the receice loop 

                LoadMPCommands();

                // try to load the plugin xml file
                doc.Load(Path.GetDirectoryName(Application.ExecutablePath) + "\\plugins\\process\\WinLIRC_Plugin.xml");

                Logging.Log("MP is connected to WInLIRC");

            }
            catch
            {
                Logging.Log("MP is not connected to WInLIRC");

                
                // Load only the mpcommands onto the mpcommands[] array if in 
                // test mode 
                try
                {
                    LoadMPCommands();
                    doc.Load(Path.GetDirectoryName(Application.ExecutablePath) + "\\plugins\\process\\WinLIRC_Plugin.xml");
                }
                catch
                {
                    Logging.Log("Coul not load xml file");
                }
            }
        }

        private static void ConnectCallback(IAsyncResult ar)
        {
            try
            {                
                Socket client = (Socket) ar.AsyncState;
                client.EndConnect(ar);

                connectDone.Set();

                Logging.Log("Connection established on Port " + port.ToString());

            }
            catch
            {
                connectDone.Set();
            }
        }

        private static void Receive(Socket client)
        {
            try
            {
                StateObject state = new StateObject();
                state.workSocket = client;
                client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                    new AsyncCallback(ReceiveCallback), state);

            }
            catch
            {

            }


        }

        private static void ReceiveCallback(IAsyncResult ar)
        {

            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                Socket client = state.workSocket;

                int bytesRead = client.EndReceive(ar);

                // Zero bytes means the server closed the connection. No new receive is started on
                // that branch, so the loop ends there.
                if (bytesRead > 0)
                {
                    // recieving data
                    state.sb.Remove(0, state.sb.Length); // clear the sb first
                    state.sb.Append(Encoding.ASCII.GetString(state.buffer, 0, bytesRead));

                    // log the data
                    Logging.Log("Data: " + state.sb.ToString());
                    // A message with fewer than three space-separated fields throws here. The
                    // catch below then starts the next receive.
                    Logging.Log("Command: " + GetCommandName(state.sb.ToString(), false));

                    if (configmode == true)
                    {
                        // Only the key-down message of a press is learned, so holding a key adds
                        // it once. A key already learned is not added again.
                        if (GetCommandName(state.sb.ToString(), true) != "null")
                        {
                            // wnd is non-null here because ShowPlugin assigns it before raising
                            // configmode. This runs on a socket thread, so the key is added on the
                            // thread that owns the form.
                            wnd.Invoke((MethodInvoker)delegate
                            {
                                if (wnd.learn == true && !IRcommands.Contains(GetCommandName(state.sb.ToString(), true)))
                                {
                                    IRcommands.Add(GetCommandName(state.sb.ToString(), true));      // Add the command to a collection used to save in the xml file
                                    wnd.IRcommands.Items.Add(GetCommandName(state.sb.ToString(), true));  // adding command knames to winforms
                                }
                            });
                        }
                    }
                    else
                    {
                        string Command = GetCommandName(state.sb.ToString(), true);
                        string ActionToSend = LoadCommandFromXML(Command);
                        if (ActionToSend != "null")
                        {

                            // Enum.Parse throws on a name that is not an ActionType. Like any
                            // exception before the re-arm below, that skips only this message.
                            MediaPortal.GUI.Library.Action ActionToPerform = new MediaPortal.GUI.Library.Action((MediaPortal.GUI.Library.Action.ActionType) Enum.Parse(typeof(MediaPortal.GUI.Library.Action.ActionType), ActionToSend), 0, 0);
                            MediaPortal.GUI.Library.GUIGraphicsContext.OnAction(ActionToPerform);
                        }
                        Logging.Log("ActionToSend: " + ActionToSend);
                        Logging.Log("Recieved command in normal mode");

                    }


                    // Re-arms the same state object, so only one receive is pending at a time.
                    client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                                new AsyncCallback(ReceiveCallback), state);
                }
                else
                {
                    // no more data to recieve
                    // Only responses longer than one char are kept
                    if (state.sb.Length > 1)
                    {
                        response = state.sb.ToString();
                    }
                    receiveDone.Set();
                }
            }
            catch
            {
                // A message that could not be handled must not end the loop; a socket that
                // failed or was closed is no longer connected, and the loop ends there.
                Socket client = ((StateObject)ar.AsyncState).workSocket;
                if (client.Connected)
                    Receive(client);
            }
        }

        // Get command name will read the bytes that are sent over the socket from winlirc server
        // and parse the data received. The third field is the key name; with risingedge set,
        // only the first repeat (key down) of a key is returned.
        private static string GetCommandName(string Data, bool risingedge)
        {
            string[] split = Data.Split(' ');
            if (risingedge == true)
            {
                // Field 1 is the repeat count. "00" marks the first message of a press, and field
                // 2 holds the key name. The string "null" stands for "no key" throughout this
                // class.
                if (split[1] == "00")
                { return split[2]; }
                else
                { return "null"; }

            }
            else
            {
                return split[2];
            }

            
        }

        // Loads all MP actions into an array that is used to display actions on the common MP actions list
        private static void LoadMPCommands()
        {
            // Fills the settings listbox in config mode, so wnd must already be set.
            if (configmode == true)
            {
                MPcommands = Enum.GetValues(typeof(MediaPortal.GUI.Library.Action.ActionType));
                Logging.Log("MP commands loaded into mpcommands with " + MPcommands.Length.ToString() + " commands");

                // connect's catch calls this again when the xml file fails to load
                wnd.MPCommands.Items.Clear();
                for (int iCount = 0; iCount < MPcommands.Length; ++iCount)
                {
                    wnd.MPCommands.Items.Add(MPcommands.GetValue(iCount).ToString());
                }
                wnd.MPCommands.Sorted = true;
            }
            else
            {
                MPcommands = Enum.GetValues(typeof(MediaPortal.GUI.Library.Action.ActionType));
                Logging.Log("MP commands loaded into mpcommands with " + MPcommands.Length.ToString() + " commands");

            }
        }
        // Pre-initialize the command table with an empty mapping for each learned remote key
        public static void initCommandTable()
        {
            // Leaves one empty mapping per learned key, keeping CommandTable index-aligned with
            // IRcommands. SaveToXML relies on that, and any mappings chosen earlier are dropped.
            CommandTable.Clear();
            for (int i = 0; i < IRcommands.Count; i++)
            {
                CommandTable.Add("");
            }

        }

        // Saves the IR command and what MP window it will launch to and XML file.
        // If converting to MCE, just be aware of the element node names
        public static void SaveToXML()
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.ConformanceLevel = ConformanceLevel.Document;
            settings.Indent = true;

            // This overwrites the file at the same path that connect and LoadSettingsFromXML read.
            XmlWriter writer = XmlWriter.Create(Path.GetDirectoryName(Application.ExecutablePath) + "\\plugins\\process\\WinLIRC_Plugin.xml",settings);

            writer.WriteStartElement("WINLIRC_PLUGIN_SETTINGS");
            
            // CommandTable must hold at least IRcommands.Count entries, or indexing it throws.
            for (int i = 0; i < IRcommands.Count; i++)
            {
                // The format is "key|action". An unmapped key is written as "key|", which
                // LoadCommandFromXML reads back as "null".
                writer.WriteElementString("CMD", IRcommands[i].ToString() + "|" + CommandTable[i].ToString());                           
            }

            writer.WriteEndElement();
            writer.Flush();
            writer.Close();

            Logging.Log("XML file has been saved");
        }

        // Loads the mapped results from plugin.xml
        public static string LoadCommandFromXML(string ReceivedCommand)
        {
            try
            {
                XmlElement root = doc.DocumentElement;
                XmlNodeList nodes = root.GetElementsByTagName("CMD");

                // With duplicate keys, the first matching CMD node wins.
                for (int i = 0; i < nodes.Count; i++)
                {
                    string[] split = nodes[i].InnerText.Split('|');
                    if (split[0] == ReceivedCommand)
                    {
                        if (split[1] != "")
                        { return split[1]; }
                        else
                        { return "null"; }
                    }
                }

                return "null";
            }
            catch
            {
                Logging.Log("Error while loading data from xml file");
                return "null";
            }
        }


        // Loads all the global IRcommands (Collection of key_names) and Command Table (Collection of mapped results)
        // from XML file
        public static void LoadSettingsFromXML()
        {
            try
            {
                Logging.Log("Loading settings from xml:");
                // Reloading also replaces the doc used for normal-mode lookups. If the load fails,
                // the lists below are left untouched.
                doc.Load(Path.GetDirectoryName(Application.ExecutablePath) + "\\plugins\\process\\WinLIRC_Plugin.xml");
                XmlElement root = doc.DocumentElement;
                XmlNodeList nodes = root.GetElementsByTagName("CMD");
                Logging.Log("Commands in XML file:");
                //Clear out the old data
                CommandTable.Clear();
                IRcommands.Clear();
                wnd.IRcommands.Items.Clear();
                for (int i = 0; i < nodes.Count; i++)
                {
                    string[] split = nodes[i].InnerText.Split('|');
                    IRcommands.Add(split[0]);       // Recall all the remote keys that was saved
                    // A CMD without "|" throws here, and the catch keeps only the entries read
                    // before it.
                    CommandTable.Add(split[1]);     // Recall all the mapped MP commands                    
                    wnd.IRcommands.Items.Add(split[0]);
                    Logging.Log(split[0] + "  <-->  " + split[1]);
                }
            }
            catch
            {
                Logging.Log("Error while loading settings from xml");
            }
        }

        
        
        
    }

    public class Settings : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Button Button_Learn;
        public ListBox MPCommands;
        public ListBox IRcommands;
        private Button Btn_Save;
        public bool learn = false;     
        private Button btn_load;

        public Settings()
        {
            InitializeComponent();            
        }

        // When a remote key is selected and it already had a mapped command,
        // that command will be selected in the MPcommands listbox
        private void commands_SelectedIndexChanged(object sender, EventArgs e)
        {
            int keyIndex = IRcommands.SelectedIndex;
            // During learning CommandTable is not yet rebuilt and can be shorter than the key
            // list, so this bound is needed.
            if (keyIndex < 0 || keyIndex >= Connection.CommandTable.Count)
                return;
            
            // Selecting an action raises MPCommands_SelectedIndexChanged, which stores the same
            // value back into CommandTable.
            if (Connection.CommandTable[keyIndex].ToString() == "")
                MPCommands.SelectedIndex = -1;
            else
                MPCommands.SelectedItem = Connection.CommandTable[keyIndex];


        }

        // Logging for debugging
        private void Settings_Load(object sender, EventArgs e)
        {
            Logging.Log("Loading MP Actions into a Listbox");
        }


        // Put the plugin into learning more and rebuild the remote key list
        private void Button_Learn_Click(object sender, EventArgs e)
        {
            // Turning learning off rebuilds CommandTable with empty mappings and re-enables Save.
            // Save stays disabled while learning, because the lists are not aligned then.
            if (learn == true)
            {
                Btn_Save.Enabled = true;
                Connection.initCommandTable();
                learn = false;
                Button_Learn.Text = "Learn (on)";
            }
            else
            {
                Btn_Save.Enabled = false;
                // The listbox and Connection.IRcommands are cleared together, so listbox indices
                // keep matching the list.
                IRcommands.Items.Clear();                
                Connection.IRcommands.Clear();
                learn = true;
                Button_Learn.Text = "Learn (off)";
            }
        }

        // MPcommands is the listbox on the far right, that contains all the MP commands
        // you are able to map to an key detected on the remote
        private void MPCommands_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The listbox index doubles as the CommandTable index, which holds only while both key
            // lists are filled in the same order.
            int keyIndex = IRcommands.SelectedIndex;
            if (keyIndex < 0 || keyIndex >= Connection.CommandTable.Count || MPCommands.SelectedItem == null)
                return;
            // The action name is stored as text and later parsed back with Enum.Parse, so it must
            // be an ActionType name.
            Connection.CommandTable[keyIndex] = MPCommands.SelectedItem.ToString();  
        }

        private void Btn_Save_Click(object sender, EventArgs e)
        {
            Connection.SaveToXML();            
        }

        private void btn_load_Click(object sender, EventArgs e)
        {
            Connection.LoadSettingsFromXML();
        }

        // Clean up any resources being used.
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();

            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        // This is the place to make design changes in the GUI 
        private void InitializeComponent()
        {
            this.IRcommands = new System.Windows.Forms.ListBox();
            this.Button_Learn = new System.Windows.Forms.Button();
            this.MPCommands = new System.Windows.Forms.ListBox();
            this.Btn_Save = new System.Windows.Forms.Button();
            this.btn_load = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // IRcommands
            // 
            this.IRcommands.FormattingEnabled = true;
            this.IRcommands.Location = new System.Drawing.Point(12, 10);
            this.IRcommands.Name = "IRcommands";
            this.IRcommands.ScrollAlwaysVisible = true;
            this.IRcommands.Size = new System.Drawing.Size(192, 342);
            this.IRcommands.TabIndex = 0;
            this.IRcommands.SelectedIndexChanged += new System.EventHandler(this.commands_SelectedIndexChanged);
            // 
            // Button_Learn
            // 
            this.Button_Learn.Location = new System.Drawing.Point(525, 12);
            this.Button_Learn.Name = "Button_Learn";
            this.Button_Learn.Size = new System.Drawing.Size(97, 32);
            this.Button_Learn.TabIndex = 1;
            this.Button_Learn.Text = "Learn (on)";
            this.Button_Learn.UseVisualStyleBackColor = true;
            this.Button_Learn.Click += new System.EventHandler(this.Button_Learn_Click);
            // 
            // MPCommands
            // 
            this.MPCommands.FormattingEnabled = true;
            this.MPCommands.Location = new System.Drawing.Point(210, 10);
            this.MPCommands.Name = "MPCommands";
            this.MPCommands.ScrollAlwaysVisible = true;
            this.MPCommands.Size = new System.Drawing.Size(309, 342);
            this.MPCommands.TabIndex = 5;
            this.MPCommands.SelectedIndexChanged += new System.EventHandler(this.MPCommands_SelectedIndexChanged);
            // 
            // Btn_Save
            // 
            this.Btn_Save.Location = new System.Drawing.Point(525, 50);
            this.Btn_Save.Name = "Btn_Save";
            this.Btn_Save.Size = new System.Drawing.Size(97, 32);
            this.Btn_Save.TabIndex = 6;
            this.Btn_Save.Text = "Save";
            this.Btn_Save.UseVisualStyleBackColor = true;
            this.Btn_Save.Click += new System.EventHandler(this.Btn_Save_Click);
            // 
            // btn_load
            // 
            this.btn_load.Location = new System.Drawing.Point(525, 88);
            this.btn_load.Name = "btn_load";
            this.btn_load.Size = new System.Drawing.Size(96, 31);
            this.btn_load.TabIndex = 7;
            this.btn_load.Text = "Load";
            this.btn_load.UseVisualStyleBackColor = true;
            this.btn_load.Click += new System.EventHandler(this.btn_load_Click);
            // 
            // Settings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(634, 361);
            this.Controls.Add(this.btn_load);
            this.Controls.Add(this.Btn_Save);
            this.Controls.Add(this.MPCommands);
            this.Controls.Add(this.Button_Learn);
            this.Controls.Add(this.IRcommands);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Settings";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Settings";
            this.Load += new System.EventHandler(this.Settings_Load);
            this.ResumeLayout(false);

        }

        #endregion

       
    }

    public class Plugin : MediaPortal.GUI.Library.GUIWindow, MediaPortal.GUI.Library.ISetupForm, MediaPortal.GUI.Library.IPlugin 
    {

        public Plugin()
        {
        }

        void MediaPortal.GUI.Library.IPlugin.Start()
        {            
            // configmode is still false here, so received keys are sent as actions rather than
            // learned.
            Connection.connect(); // Auto-start connection to winlirc
        }

        void MediaPortal.GUI.Library.IPlugin.Stop()
        {
            Connection.client.Close();
        }

        public string PluginName()
        {
            return "WinLIRC Receiver";
        }

        public string Description()
        {
            return "";
        }

        public string Author()
        {
            return "Sample Author";
        }
       
        public void ShowPlugin()
        {
            Logging.Log("Plugin configuration window started");
            Settings settings = new Settings();
            settings.Show();
            // wnd and configmode must be set before connect, because LoadMPCommands and the
            // receive callback use wnd in config mode.
            Connection.wnd = settings;
            Connection.configmode = true;        // Well this is a flag to say the plugin is in 
                                                 // config mode (ie, ran from configuration screen )
            Connection.connect();               // Its like the start button. except in config mode            
            


        }

        public bool CanEnable()
        {
            return true;
        }

        public int GetWindowId()
        {            
            // This matches GetID below.
            return 5678;
        }

        public bool DefaultEnabled()
        {
            return true;
        }

        public bool HasSetup()
        {
            return true;
        }

        public bool GetHome(out string strButtonText, out string strButtonImage,
            out string strButtonImageFocus, out string strPictureImage)
        {
            strButtonText = String.Empty;
            strButtonImage = String.Empty;
            strButtonImageFocus = String.Empty;
            strPictureImage = String.Empty;
            // Returning false means no home-screen button, so the out strings are not used.
            return false;
        }

        #region IPlugin Members
        public override int GetID
        {
            get
            {
                return 5678;
            }

            set
            {
            }
        }

        #endregion
       
    }

    public class Logging
    {
        // Global switch to turn on and off logging. 
        public static bool enabled = false;
        public static void Log(string text)
        {
            if (enabled)
            {
                // Open the file.
                FileStream Log_fs = new FileStream(Path.GetDirectoryName(Application.ExecutablePath) + "\\plugins\\process\\WinLIRC_Plugin.txt", FileMode.Append, FileAccess.Write);
                StreamWriter log = new StreamWriter(Log_fs);

                // Log the Date.
                log.WriteLine(DateTime.Now.Date.Day + "." + DateTime.Now.Date.Month + "." + DateTime.Now.Date.Year + "  " +
                    DateTime.Now.Hour + ":" +
                    DateTime.Now.Minute + ":" +
                    DateTime.Now.Second + " - " + text);

                // Close the stream objects.
                log.Close();
                
            }


        }
    }


}
