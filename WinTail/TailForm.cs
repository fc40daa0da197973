/*
 * Drives a Windows Forms diagnostics front end around the oGlue object. The constructor stops two
 * Windows services, reads the carrier test list and a factory-mode registry flag. The START
 * routine then tears down and relaunches the loader and the per-channel worker threads that call
 * into oGlue. A 500 ms timer polls oGlue's result slots and prompt flags to update the overall
 * Result label, the status column and the log list, and answers prompts with message boxes.
 * Selecting a log points a Tail object at the matching file, and its MoreData event fills the text
 * box, trimmed to MaxLength, which NEXT and PREV search for "FAILED"; FRUListActv, shared with
 * workers under mFRUSem, decides which log entries appear.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Resources;
using System.Threading;
using System.ServiceProcess;
using System.IO;
using System.Diagnostics;
using System.Runtime;
using System.Drawing;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Reflection;                //ver use
using System.Net.NetworkInformation;    //ping

namespace WinTail {
   /// <summary>
   /// Holds the designer controls plus the shared flags and arrays read by the timer, the START
   /// routine and the worker threads.
   /// </summary>
   public class TailForm : Form {
      //designer controls
      private IContainer                  components;
      private Button                      startTailButton;
      private TextBox                     tailFileContentsTextbox;
      /// <summary>
      /// Five rows, one per result key 0 to 4, rewritten by timer1_Tick with the StatusText word
      /// for each key; row i follows key i, not the entry beside it in LogList.
      /// </summary>
      private ListBox                     statusbox1;
      /// <summary>
      /// Its selected index is used directly as an index into gLogs, so the entry at each position
      /// determines which file is tailed.
      /// </summary>
      private ListBox                     LogList;
      private Label                       ComponentLabel;
      /// <summary>
      /// Fires every 500 ms on the UI thread once the START routine enables it; it is turned off
      /// while StopThreads runs and while a prompt box is open.
      /// </summary>
      private System.Windows.Forms.Timer  timer1;
      private StatusStrip                 statusStrip1;
      private ToolStripStatusLabel        lRts;
      private ToolStripStatusLabel        lGlue;
      private ToolStripStatusLabel        lCodec;
      private ToolStripStatusLabel        lMedia;
      private ToolStripStatusLabel        lRtsmsg;
      private ToolStripStatusLabel        lMediamsg;
      private ToolStripStatusLabel        lCodecmsg;
      /// <summary>
      /// Workers 1 to 4 each start one channel through StartThread with channels 1 to 4;
      /// TestListThread fills the codec test list; which of them run is set by gDisableThread.
      /// </summary>
      public  BackgroundWorker            backgroundWorker1;
      private BackgroundWorker            backgroundWorker2;
      private BackgroundWorker            backgroundWorker3;
      private BackgroundWorker            TestListThread;
      private TabControl                  tabControl1;
      private TabPage                     tabPage1;
      private TabPage                     tabPage2;
      private CheckedListBox              CarrierTests;
      private Button                      button1;
      private ComboBox                    comboBox1;
      private CheckedListBox              CodecTests;
      private Label                       Loops;
      private MaskedTextBox               maskedTextBox1;
      private BackgroundWorker            backgroundWorker4;
      private ToolStripStatusLabel        lGluemsg;
      private Label                       Result;
      private Label                       label1;
      private ComboBox                    comboBox2;
      private Button                      ArchiveButton;
      /// <summary>
      /// Runs the RTS image load when gDisableThread[6] is false; while it is busy timer1_Tick
      /// keeps the START button disabled.
      /// </summary>
      private BackgroundWorker            backgroundWorkerLoader;
      private Label                       Wait;
      /// <summary>
      /// NEXT and PREV both search the log text box for "FAILED", sharing gCurrentSearchPos and
      /// glastsearch.
      /// </summary>
      private Button                      NextButton;
      private Button                      prevbutton;
      private GroupBox                    groupBox1;

   //public variables
      public DiagGlue    oGlue;

      public  frus[]      SummitFRUs;
      /// <summary>
      /// Created with one permit and a maximum of one, so it works as a lock around FRUListActv
      /// that any thread may release; each FRU helper below takes and returns it around its array
      /// access.
      /// </summary>
      public  Semaphore   mFRUSem;
      public  Semaphore   mResultSem;
      ServiceController   servcon1;
      /// <summary>
      /// When true, timer1_Tick does not rotate through LogList; the constructor sets it and any
      /// mouse click on LogList sets it again.
      /// </summary>
      public    bool      gDisable;
      /// <summary>
      /// When true, a tick that sees an overall pass sleeps 1 s and reruns the START routine.
      /// </summary>
      public    bool      gResetTest;
      public    bool      WinDebug;
      /// <summary>
      /// Read once near the end of the constructor; when true the whole START sequence runs before
      /// the form is first shown.
      /// </summary>
      public    bool      AutoRun;
      /// <summary>
      /// Set only by CheckFactoryMode; it shows the Archive button and makes archiveLogs copy to
      /// the network share instead of stopping after the local zip.
      /// </summary>
      bool                gFactory;
      //private variables
      private string gAppVersion = "9.5.5.2258.Diags";

      //search Globals
      private int gCurrentSearchPos;
      /// <summary>
      /// Remembers whether the last search step was NEXT or PREV, so a change of direction can
      /// first step over the match that is still selected.
      /// </summary>
      enum lastsearch_t {eNone, ePrev, eNext};
      lastsearch_t glastsearch;


      //Log file Globals
      public string[] gLogs = new string[]{"diag.log","carrier.log","codecCH1.log","codecCH2.log","codecCH3.log","codecCH4.log"};
      /// <summary>
      /// Parallel to gLogs and FRUListActv: position i labels the file gLogs[i] and is live when
      /// FRUListActv[i] is true; for example index 2, "Codec Ch 1", tails codecCH1.log.
      /// </summary>
      public string[] FRUList = new string[]{"Summary","Carrier","Codec Ch 1","Codec Ch 2", "Codec Ch 3", "Codec Ch 4"};
      /// <summary>
      /// Summary and Carrier start live; the four codec flags are switched by AddFRUItem and
      /// RemoveFRUItem under mFRUSem, and archiveLogs reports a false flag as "Not Present".
      /// </summary>
      public bool[] FRUListActv = new bool[]{true,true,false,false,false,false};
      /// <summary>
      /// Created on the first log selection and then reused by changing its filename.
      /// </summary>
      private Tail myTail;
      /// <summary>
      /// True until the first selection has created myTail and subscribed to MoreData, so the
      /// handler is attached once.
      /// </summary>
      private bool mFirst = true;
  
      //SUMMIT thread disables
      public uint gSkip = 6;   //updates
      /// <summary>
      /// Indexes 1 to 4 are the channel workers, 5 is TestListThread and 6 the loader; true keeps
      /// StartThreads from starting that worker. For the loader, true instead runs its work inline
      /// on the UI thread followed by LoaderCheckProgress. With these defaults the channel workers
      /// and the test list thread run asynchronously and the loader runs inline.
      /// </summary>
      public bool[] gDisableThread = {true, false, false, false, false, false, true};

      public bool[] mStatusArray = new bool[]{true,true,true,true,true}; //pass, fail, idle, unknown, off
      /// <summary>
      /// Also read by archiveLogs, upper-cased, for the XML and text summaries, so result 0 is
      /// written as "FAIL" and 1 as "PASS".
      /// </summary>
      public string[] StatusText = new string[]{"fail","pass","run","load","empty","blink"};
      //parse Carrier testlist
          private enum platID {
          summit = 0,
          /// <summary>
          /// Only chipper is compared, against oGlue.GetPlatformID() in the constructor, to pick
          /// the window title.
          /// </summary>
          chipper = 101,
          unknown = 255
          };
          /// <summary>
          /// Values from SemGetResults are cast straight to this enum and used as StatusText
          /// indexes, and the loader writes load, fail and gone back as ints, so reordering members
          /// changes what every slot value means here.
          /// </summary>
          private enum status {
          fail,
          pass,
          run,
          load,
          gone,
          blink
          };
    

      /// <summary>
      /// Setup is order dependent: the semaphores exist before any FRU helper, LogList is filled,
      /// oGlue is created before its version, platform and test list are read, and the blocking
      /// service stop runs behind the Wait form. SendHandle comes last and passes the window handle
      /// to the glue as an int.
      /// </summary>
      public TailForm(){
          //constructor stuff

      InitializeComponent();

      // Initial count 1, maximum 1: a release without a matching wait would exceed the maximum and
      // throw SemaphoreFullException.
      mFRUSem    = new Semaphore(1,1);
      mResultSem = new Semaphore(1,1);

      // All six labels are listed at startup; the START routine later trims the list to the first
      // two and timer1_Tick adds the others back as their flags become true.
      LogList.Items.Clear();
      //populate fru list here. no need to do elswhere
      foreach (Object item in FRUList){
            LogList.Items.Add(item);
      }
      LogList.Refresh();

      //Instanciate class from DiagGlue.dll
      oGlue = new DiagGlue();
      if (oGlue == null){
         Console.WriteLine("Could not load diagglue.dll");
      }
      else
      {
            lGluemsg.Text = oGlue.GetDLLVer();
      }
      
      // Shown modelessly around StopServices, which polls each of two services up to 60 times at
      // 500 ms and then sleeps 2 s, so the UI thread can be blocked here for about 62 s.
      WinDiag.Wait wait = new WinDiag.Wait();
      wait.Visible = true;
      wait.Refresh();
      //stop staussvc (these might not both exist)
      servcon1.ServiceName = "statussvr";
      StopServices();
      //Stops all known windows services:
      // AppService
      // statussvc 

      string Title = "K2 Summit/Solo Diagnostics";

      // The assembly version replaces the built-in version string unless it matches 1.0.*, in
      // which case the field's string is kept for the title.
      string appver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
      Regex reg1 = new Regex(@"^1\.0\..+");
      if (!(reg1.IsMatch(appver))){
          gAppVersion = appver;
      }
      // A chipper platform ID shortens the title; any other ID keeps the default one.
      if    (oGlue.GetPlatformID() == (int)platID.chipper){
             Title = "K2 Solo Diagnostics";
      }
      Title = Title +" "+gAppVersion;
      this.Text = Title;
      
      tailFileContentsTextbox.Text = "";
      // Index 1 selects the codec list, and the SelectedIndexChanged handler then hides
      // CarrierTests and shows CodecTests.
      comboBox1.SelectedIndex = 1; 
      // Disposing tabPage2 takes the Tests tab off the form.
      tabPage2.Dispose();
      gDisable = true;
      // Fills CarrierTests from oGlue before any run; the START routine refills it on later
      // presses.
      CarrierTestList();

      if (AutoRun){
         startTailButton_MouseUp();
      }

      CheckFactoryMode();
      if (gFactory){
          ArchiveButton.Visible = true;
      }
      wait.Visible = false;
      wait.Dispose();
      oGlue.SendHandle(this.Handle.ToInt32());

   }//End TailForm

      /// <summary>
      /// Designer layout; it also wires every event handler below. startTailButton and
      /// ArchiveButton are hooked to MouseUp rather than Click, so they respond to a mouse release
      /// after pressing on them, while keyboard activation raises only the unhandled Click.
      /// </summary>
      private void InitializeComponent(){
         this.components = new Container();
         this.startTailButton = new Button();
         this.tailFileContentsTextbox = new TextBox();
         this.ComponentLabel = new Label();
         this.statusbox1 = new ListBox();
         this.LogList = new ListBox();
         this.timer1 = new System.Windows.Forms.Timer(this.components);
         this.statusStrip1 = new StatusStrip();
         this.lGlue = new ToolStripStatusLabel();
         this.lGluemsg = new ToolStripStatusLabel();
         this.lRts = new ToolStripStatusLabel();
         this.lRtsmsg = new ToolStripStatusLabel();
         this.lMedia = new ToolStripStatusLabel();
         this.lMediamsg = new ToolStripStatusLabel();
         this.lCodec = new ToolStripStatusLabel();
         this.lCodecmsg = new ToolStripStatusLabel();
         this.backgroundWorker1 = new BackgroundWorker();
         this.backgroundWorker2 = new BackgroundWorker();
         this.backgroundWorker3 = new BackgroundWorker();
         this.TestListThread = new BackgroundWorker();
         this.tabControl1 = new TabControl();
         this.tabPage1 = new TabPage();
         this.tabPage2 = new TabPage();
         this.comboBox2 = new ComboBox();
         this.Loops = new Label();
         this.maskedTextBox1 = new MaskedTextBox();
         this.comboBox1 = new ComboBox();
         this.CarrierTests = new CheckedListBox();
         this.button1 = new Button();
         this.CodecTests = new CheckedListBox();
         this.Wait = new Label();
         this.backgroundWorker4 = new BackgroundWorker();
         this.servcon1 = new ServiceController();
         this.Result = new Label();
         this.label1 = new Label();
         this.ArchiveButton = new Button();
         this.backgroundWorkerLoader = new BackgroundWorker();
         this.NextButton = new Button();
         this.prevbutton = new Button();
         this.groupBox1 = new GroupBox();
         this.statusStrip1.SuspendLayout();
         this.tabControl1.SuspendLayout();
         this.tabPage1.SuspendLayout();
         this.tabPage2.SuspendLayout();
         this.groupBox1.SuspendLayout();
         this.SuspendLayout();
         // 
         // startTailButton
         // 
         this.startTailButton.BackColor = SystemColors.Control;
         this.startTailButton.FlatStyle = FlatStyle.System;
         this.startTailButton.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
         this.startTailButton.Location = new Point(8, 281);
         this.startTailButton.Name = "startTailButton";
         this.startTailButton.Size = new Size(88, 41);
         this.startTailButton.TabIndex = 10;
         this.startTailButton.Text = "START";
         this.startTailButton.UseVisualStyleBackColor = false;
         this.startTailButton.MouseUp += new MouseEventHandler(this.startTailButton_MouseUp);
         // 
         // tailFileContentsTextbox
         // 
         this.tailFileContentsTextbox.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
         this.tailFileContentsTextbox.Font = new Font("Lucida Console", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
         this.tailFileContentsTextbox.HideSelection = false;
         this.tailFileContentsTextbox.Location = new Point(0, 0);
         this.tailFileContentsTextbox.Multiline = true;
         this.tailFileContentsTextbox.Name = "tailFileContentsTextbox";
         this.tailFileContentsTextbox.ScrollBars = ScrollBars.Vertical;
         this.tailFileContentsTextbox.Size = new Size(583, 436);
         this.tailFileContentsTextbox.TabIndex = 8;
         this.tailFileContentsTextbox.Text = "0123456789 123456789 123456789 123456789 123456789 123456789 123456789 123456789";
         // 
         // ComponentLabel
         // 
         this.ComponentLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
         this.ComponentLabel.Location = new Point(8, 8);
         this.ComponentLabel.Name = "ComponentLabel";
         this.ComponentLabel.Size = new Size(88, 16);
         this.ComponentLabel.TabIndex = 5;
         this.ComponentLabel.Text = "Components:";
         // 
         // statusbox1
         // 
         this.statusbox1.BackColor = SystemColors.Control;
         this.statusbox1.Items.AddRange(new object[] {
            "idle",
            "idle",
            "idle",
            "idle",
            "idle"});
         this.statusbox1.Location = new Point(153, 37);
         this.statusbox1.Name = "statusbox1";
         this.statusbox1.SelectionMode = SelectionMode.None;
         this.statusbox1.Size = new Size(39, 238);
         this.statusbox1.TabIndex = 17;
         // 
         // LogList
         // 
         this.LogList.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
         this.LogList.Location = new Point(8, 24);
         this.LogList.Name = "LogList";
         this.LogList.RightToLeft = RightToLeft.Yes;
         this.LogList.Size = new Size(147, 251);
         this.LogList.TabIndex = 16;
         this.LogList.MouseClick += new MouseEventHandler(this.LogList_MouseClick);
         this.LogList.SelectedIndexChanged += new EventHandler(this.LogList_SelectedIndexChanged);
         // 
         // timer1
         // 
         this.timer1.Interval = 500;
         this.timer1.Tick += new EventHandler(this.timer1_Tick);
         // 
         // statusStrip1
         // 
         this.statusStrip1.AutoSize = false;
         this.statusStrip1.Items.AddRange(new ToolStripItem[] {
            this.lGlue,
            this.lGluemsg,
            this.lRts,
            this.lRtsmsg,
            this.lMedia,
            this.lMediamsg,
            this.lCodec,
            this.lCodecmsg});
         this.statusStrip1.Location = new Point(0, 466);
         this.statusStrip1.Name = "statusStrip1";
         this.statusStrip1.Size = new Size(788, 25);
         this.statusStrip1.TabIndex = 18;
         this.statusStrip1.Text = "statusStrip1";
         // 
         // lGlue
         // 
         this.lGlue.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
         this.lGlue.Name = "lGlue";
         this.lGlue.Size = new Size(102, 20);
         this.lGlue.Text = "DiagGlueDLL ver:";
         // 
         // lGluemsg
         // 
         this.lGluemsg.Name = "lGluemsg";
         this.lGluemsg.Size = new Size(0, 20);
         // 
         // lRts
         // 
         this.lRts.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
         this.lRts.Name = "lRts";
         this.lRts.Size = new Size(137, 20);
         this.lRts.Text = "SRTPXD.rom (RTS) ver:";
         // 
         // lRtsmsg
         // 
         this.lRtsmsg.Name = "lRtsmsg";
         this.lRtsmsg.Size = new Size(51, 20);
         this.lRtsmsg.Text = "Unknown";
         // 
         // lMedia
         // 
         this.lMedia.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
         this.lMedia.Name = "lMedia";
         this.lMedia.Size = new Size(73, 20);
         this.lMedia.Text = "MediaFPGA:";
         // 
         // lMediamsg
         // 
         this.lMediamsg.Name = "lMediamsg";
         this.lMediamsg.Size = new Size(0, 20);
         // 
         // lCodec
         // 
         this.lCodec.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
         this.lCodec.Name = "lCodec";
         this.lCodec.Size = new Size(73, 20);
         this.lCodec.Text = "CodecFPGA:";
         // 
         // lCodecmsg
         // 
         this.lCodecmsg.Name = "lCodecmsg";
         this.lCodecmsg.Size = new Size(0, 20);
         // 
         // backgroundWorker1
         // 
         this.backgroundWorker1.WorkerSupportsCancellation = true;
         this.backgroundWorker1.DoWork += new DoWorkEventHandler(this.backgroundWorker1_DoWork);
         this.backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
         // 
         // backgroundWorker2
         // 
         this.backgroundWorker2.WorkerSupportsCancellation = true;
         this.backgroundWorker2.DoWork += new DoWorkEventHandler(this.backgroundWorker2_DoWork);
         // 
         // backgroundWorker3
         // 
         this.backgroundWorker3.WorkerSupportsCancellation = true;
         this.backgroundWorker3.DoWork += new DoWorkEventHandler(this.backgroundWorker3_DoWork);
         // 
         // TestListThread
         // 
         this.TestListThread.WorkerSupportsCancellation = true;
         this.TestListThread.DoWork += new DoWorkEventHandler(this.TestListThread_DoWork);
         // 
         // tabControl1
         // 
         this.tabControl1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
         this.tabControl1.Controls.Add(this.tabPage1);
         this.tabControl1.Controls.Add(this.tabPage2);
         this.tabControl1.Location = new Point(198, -1);
         this.tabControl1.Name = "tabControl1";
         this.tabControl1.SelectedIndex = 0;
         this.tabControl1.Size = new Size(591, 468);
         this.tabControl1.TabIndex = 20;
         // 
         // tabPage1
         // 
         this.tabPage1.Controls.Add(this.tailFileContentsTextbox);
         this.tabPage1.Location = new Point(4, 22);
         this.tabPage1.Name = "tabPage1";
         this.tabPage1.Padding = new Padding(3);
         this.tabPage1.Size = new Size(583, 442);
         this.tabPage1.TabIndex = 0;
         this.tabPage1.Text = "Log";
         this.tabPage1.UseVisualStyleBackColor = true;
         // 
         // tabPage2
         // 
         this.tabPage2.Controls.Add(this.comboBox2);
         this.tabPage2.Controls.Add(this.Loops);
         this.tabPage2.Controls.Add(this.maskedTextBox1);
         this.tabPage2.Controls.Add(this.comboBox1);
         this.tabPage2.Controls.Add(this.CarrierTests);
         this.tabPage2.Controls.Add(this.button1);
         this.tabPage2.Controls.Add(this.CodecTests);
         this.tabPage2.Location = new Point(4, 22);
         this.tabPage2.Name = "tabPage2";
         this.tabPage2.Padding = new Padding(3);
         this.tabPage2.Size = new Size(583, 442);
         this.tabPage2.TabIndex = 1;
         this.tabPage2.Text = "Tests";
         this.tabPage2.UseVisualStyleBackColor = true;
         // 
         // comboBox2
         // 
         this.comboBox2.FormattingEnabled = true;
         this.comboBox2.Items.AddRange(new object[] {
            "standard"});
         this.comboBox2.Location = new Point(290, 59);
         this.comboBox2.Name = "comboBox2";
         this.comboBox2.Size = new Size(169, 21);
         this.comboBox2.TabIndex = 6;
         this.comboBox2.SelectedIndexChanged += new EventHandler(this.comboBox2_SelectedIndexChanged);
         // 
         // Loops
         // 
         this.Loops.AutoSize = true;
         this.Loops.Location = new Point(344, 17);
         this.Loops.Name = "Loops";
         this.Loops.Size = new Size(36, 13);
         this.Loops.TabIndex = 5;
         this.Loops.Text = "Loops";
         // 
         // maskedTextBox1
         // 
         this.maskedTextBox1.Location = new Point(347, 33);
         this.maskedTextBox1.Name = "maskedTextBox1";
         this.maskedTextBox1.Size = new Size(112, 20);
         this.maskedTextBox1.TabIndex = 4;
         this.maskedTextBox1.Text = "1";
         // 
         // comboBox1
         // 
         this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
         this.comboBox1.FormattingEnabled = true;
         this.comboBox1.Items.AddRange(new object[] {
            "Carrier",
            "Codecs"});
         this.comboBox1.Location = new Point(6, 6);
         this.comboBox1.Name = "comboBox1";
         this.comboBox1.Size = new Size(211, 21);
         this.comboBox1.TabIndex = 2;
         this.comboBox1.SelectedIndexChanged += new EventHandler(this.comboBox1_SelectedIndexChanged);
         // 
         // CarrierTests
         // 
         this.CarrierTests.CheckOnClick = true;
         this.CarrierTests.Enabled = false;
         this.CarrierTests.FormattingEnabled = true;
         this.CarrierTests.Items.AddRange(new object[] {
            "Awaiting Valid Testlist"});
         this.CarrierTests.Location = new Point(6, 33);
         this.CarrierTests.Name = "CarrierTests";
         this.CarrierTests.Size = new Size(256, 244);
         this.CarrierTests.TabIndex = 1;
         this.CarrierTests.Visible = false;
         // 
         // button1
         // 
         this.button1.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
         this.button1.Location = new Point(493, 403);
         this.button1.Name = "button1";
         this.button1.Size = new Size(75, 23);
         this.button1.TabIndex = 0;
         this.button1.Text = "Save";
         this.button1.UseVisualStyleBackColor = true;
         this.button1.Click += new EventHandler(this.button1_Click);
         // 
         // CodecTests
         // 
         this.CodecTests.CheckOnClick = true;
         this.CodecTests.Enabled = false;
         this.CodecTests.FormattingEnabled = true;
         this.CodecTests.Items.AddRange(new object[] {
            "Awaiting Valid Testlist"});
         this.CodecTests.Location = new Point(6, 33);
         this.CodecTests.Name = "CodecTests";
         this.CodecTests.Size = new Size(256, 364);
         this.CodecTests.TabIndex = 3;
         // 
         // Wait
         // 
         this.Wait.AutoSize = true;
         this.Wait.BackColor = Color.Lime;
         this.Wait.BorderStyle = BorderStyle.FixedSingle;
         this.Wait.FlatStyle = FlatStyle.Popup;
         this.Wait.Font = new Font("Microsoft Sans Serif", 48F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
         this.Wait.Location = new Point(0, -1);
         this.Wait.Name = "Wait";
         this.Wait.Size = new Size(600, 75);
         this.Wait.TabIndex = 24;
         this.Wait.Text = "      Please Wait...    ";
         this.Wait.Visible = false;
         // 
         // backgroundWorker4
         // 
         this.backgroundWorker4.WorkerSupportsCancellation = true;
         this.backgroundWorker4.DoWork += new DoWorkEventHandler(this.backgroundWorker4_DoWork);
         this.backgroundWorker4.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorker4_RunWorkerCompleted);
         // 
         // Result
         // 
         this.Result.BackColor = Color.Lime;
         this.Result.BorderStyle = BorderStyle.Fixed3D;
         this.Result.Font = new Font("Microsoft Sans Serif", 42F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
         this.Result.Location = new Point(8, 393);
         this.Result.Name = "Result";
         this.Result.Size = new Size(184, 64);
         this.Result.TabIndex = 21;
         this.Result.Text = "N/A";
         this.Result.TextAlign = ContentAlignment.MiddleCenter;
         // 
         // label1
         // 
         this.label1.AutoSize = true;
         this.label1.Location = new Point(8, 380);
         this.label1.Name = "label1";
         this.label1.Size = new Size(76, 13);
         this.label1.TabIndex = 22;
         this.label1.Text = "Overall Result:";
         // 
         // ArchiveButton
         // 
         this.ArchiveButton.Location = new Point(8, 328);
         this.ArchiveButton.Name = "ArchiveButton";
         this.ArchiveButton.Size = new Size(88, 23);
         this.ArchiveButton.TabIndex = 23;
         this.ArchiveButton.Text = "Archive Logs";
         this.ArchiveButton.UseVisualStyleBackColor = true;
         this.ArchiveButton.Visible = false;
         this.ArchiveButton.MouseUp += new MouseEventHandler(this.ArchiveButton_MouseUp);
         // 
         // backgroundWorkerLoader
         // 
         this.backgroundWorkerLoader.DoWork += new DoWorkEventHandler(this.backgroundWorkerLoader_DoWork);
         // 
         // NextButton
         // 
         this.NextButton.Enabled = false;
         this.NextButton.Location = new Point(6, 47);
         this.NextButton.Name = "NextButton";
         this.NextButton.Size = new Size(52, 23);
         this.NextButton.TabIndex = 24;
         this.NextButton.Text = "NEXT";
         this.NextButton.UseVisualStyleBackColor = true;
         this.NextButton.Click += new EventHandler(this.NextButton_Click);
         // 
         // prevbutton
         // 
         this.prevbutton.Enabled = false;
         this.prevbutton.Location = new Point(6, 18);
         this.prevbutton.Name = "prevbutton";
         this.prevbutton.Size = new Size(52, 23);
         this.prevbutton.TabIndex = 24;
         this.prevbutton.Text = "PREV";
         this.prevbutton.UseVisualStyleBackColor = true;
         this.prevbutton.Click += new EventHandler(this.prevbutton_Click);
         // 
         // groupBox1
         // 
         this.groupBox1.Controls.Add(this.prevbutton);
         this.groupBox1.Controls.Add(this.NextButton);
         this.groupBox1.Location = new Point(130, 281);
         this.groupBox1.Name = "groupBox1";
         this.groupBox1.Size = new Size(62, 80);
         this.groupBox1.TabIndex = 26;
         this.groupBox1.TabStop = false;
         this.groupBox1.Text = "Find";
         // 
         // TailForm
         // 
         this.AutoScaleBaseSize = new Size(5, 13);
         this.ClientSize = new Size(788, 491);
         this.Controls.Add(this.groupBox1);
         this.Controls.Add(this.ArchiveButton);
         this.Controls.Add(this.statusStrip1);
         this.Controls.Add(this.Result);
         this.Controls.Add(this.label1);
         this.Controls.Add(this.tabControl1);
         this.Controls.Add(this.startTailButton);
         this.Controls.Add(this.ComponentLabel);
         this.Controls.Add(this.LogList);
         this.Controls.Add(this.statusbox1);
         this.Controls.Add(this.Wait);
         this.Name = "TailForm";
         this.Text = "K2 Summit/Solo Diagnostics";
         this.FormClosed += new FormClosedEventHandler(this.TailForm_FormClosed);
         this.statusStrip1.ResumeLayout(false);
         this.statusStrip1.PerformLayout();
         this.tabControl1.ResumeLayout(false);
         this.tabPage1.ResumeLayout(false);
         this.tabPage1.PerformLayout();
         this.tabPage2.ResumeLayout(false);
         this.tabPage2.PerformLayout();
         this.groupBox1.ResumeLayout(false);
         this.ResumeLayout(false);
         this.PerformLayout();
      }//End InitializeComponent


        /// <summary>
        /// Any exception escaping the form, including one thrown in the constructor by the service
        /// stop or the glue, is shown in a message box and the program then ends.
        /// </summary>
        [STAThread]
        static void Main() {
            try { 
                Application.EnableVisualStyles();
                Application.Run(new TailForm());
            } 
            catch (Exception e){
                MessageBox.Show("ERROR: " + e.Message, "Error", MessageBoxButtons.OK);
            }
        }//End Main

        /// <summary>
        /// Adapter so the MouseUp event, the constructor's AutoRun path and the timer's rerun path
        /// all go through the same parameterless routine.
        /// </summary>
        void startTailButton_MouseUp(object sender, MouseEventArgs e){
            startTailButton_MouseUp();
        }

      protected override void Dispose(bool disposing)
      {
         if (disposing && components != null){
            components.Dispose();
         }
         base.Dispose(disposing);
      }//End Dispose
   //button functions
        void startTailButton_MouseUp(){
            Wait.Visible = false;
            if (oGlue == null){
                Console.WriteLine("Could not access DiagGlue object");
                return;
            }
            // A label of "ReStart" means a run has already happened, so the carrier test list is
            // read from oGlue again before the new run.
            if (startTailButton.Text == "ReStart"){
                //update test list
                CarrierTestList();
            }
            // The banner is moved, raised and painted with Update now, because the rest of this
            // routine blocks the UI thread and paint messages are not handled until StopThreads
            // pumps them.
            Wait.Visible = true;
            Wait.BringToFront();
            Wait.Location = new Point(40, 151);
            this.UpdateZOrder();
            this.Update();
            startTailButton.Enabled = false;
          
            // StopThreads calls Application.DoEvents, so a running timer could otherwise tick,
            // poll oGlue and even rerun this routine in the middle of the teardown.
            timer1.Enabled = false;
       
            oGlue.PrintStartBanner();
            oGlue.printRTSStartBanner();
            //initialize objects

            LogList.Items.Clear();
            // The list is cut back to Summary and Carrier and the codec flags cleared, so codec
            // entries from the previous run disappear until their flags are set again.
            LogList.Items.Add(FRUList[0]);
            LogList.Items.Add(FRUList[1]);
            RemoveFRUItem(2);
            RemoveFRUItem(3);
            RemoveFRUItem(4);
            RemoveFRUItem(5);
            LogList.Refresh();

            // If any worker stays busy past its 10 s wait, the run is abandoned and the button
            // re-enabled, with the timer left off.
            if (!StopThreads()){
                MessageBox.Show("Could not stop RTS threads", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                startTailButton.Enabled = true;
                this.Refresh();
                Wait.Visible = false;
                return;
            }
            timer1.Enabled = true;
      
            // All four codec entries are marked live before the workers start; each channel worker
            // clears its own entry (channel ch clears entry ch+1) when oGlue.CreateIPM returns.
            AddFRUItem(2);
            AddFRUItem(3);
            AddFRUItem(4);
            AddFRUItem(5);

            // SetupFRUS runs before StartThreads, and the test options are fetched and carrier
            // diagnostics started only after the threads have been launched.
            oGlue.SetupFRUS();

            StartThreads();
            oGlue.GetTestOptions();
            oGlue.StartCarrierDiags();

            // Selecting index 0 raises LogList_SelectedIndexChanged, which starts tailing
            // diag.log.
            LogList.SelectedIndex = 0;
            // This caption is what the check at the top of this routine looks for on the next
            // press.
            startTailButton.Text = "ReStart";
            Wait.Visible = false;
        }//end startTailButton

        /// <summary>
        /// Asks oGlue to kill its threads, then for each busy worker requests cancellation and
        /// polls IsBusy 100 times at 100 ms, up to 10 s per worker. Application.DoEvents is needed
        /// because a BackgroundWorker clears IsBusy only when its completion is delivered through
        /// the UI thread's message loop. The first worker that stays busy makes this return false
        /// at once, leaving the later ones unchecked.
        /// </summary>
        bool StopThreads(){
            //Kill Without Clear.  Protect against Loader
            oGlue.KillThreads();
            if (backgroundWorker1.IsBusy){
                backgroundWorker1.CancelAsync();
                for (int i=100;i > 0; i--){
                    // just wait. give the thread 10 seconds to shutdown.
                    if (!backgroundWorker1.IsBusy){
                        break;
                    }
                    Application.DoEvents();
                    // Only this first loop repeats KillThreads on every pass while waiting.
                    oGlue.KillThreads();
                    Thread.Sleep(100);
                    // The check comes after the sleep, so the full 100 passes, about 10 s, elapse
                    // before giving up.
                    if (i==1){
                        // return here. already tried to kill thread 10_sec
                        return false;
                    } 
                }//end for 10_sec
            }

            if (backgroundWorker2.IsBusy){
                backgroundWorker2.CancelAsync();
                for (int i=100;i > 0; i--){
                    // just wait. give the thread 10 seconds to shutdown.
                    if (!backgroundWorker2.IsBusy){
                        break;
                    }
                    Application.DoEvents();
                    Thread.Sleep(100);
                    if (i==1){
                        // return here. already tried to kill thread 10_sec
                        return false;
                    } 
                }//end for 10_sec
            }

            if (backgroundWorker3.IsBusy){
                backgroundWorker3.CancelAsync();
                for (int i=100;i > 0; i--){
                    // just wait. give the thread 10 seconds to shutdown.
                    if (!backgroundWorker3.IsBusy){
                        break;
                    }
                    Application.DoEvents();
                    Thread.Sleep(100);
                    if (i==1){
                        // return here. already tried to kill thread 10_sec
                        return false;
                    } 
                }//end for 10_sec
            }
            if (backgroundWorker4.IsBusy){
                backgroundWorker4.CancelAsync();
                for (int i=100;i > 0; i--){
                    // just wait. give the thread 10 seconds to shutdown.
                    if (!backgroundWorker4.IsBusy){
                        break;
                    }
                    Application.DoEvents();
                    Thread.Sleep(100);
                    if (i==1){
                        // return here. already tried to kill thread 10_sec
                        return false;
                    } 
                }//end for 10_sec
            }

            // Same 10 s wait for the test list worker; its timeout is also written to the console.
            if (TestListThread.IsBusy){
                //shut down TestList
                TestListThread.CancelAsync();
                for (int i=100;i > 0; i--){
                        // just wait. give the thread 10 seconds to shutdown.
                        if (!TestListThread.IsBusy){
                            break;
                        }
                        Application.DoEvents();
                        Thread.Sleep(100);
                        if (i==1){
                    // return here.already tried to kill thread 10_sec
                            Console.WriteLine("TestList Thread would not die");
                            return false;
                        } 
                    }//end for 10_sec
            }//end if TestListThread is busy
            
            if (backgroundWorkerLoader.IsBusy){
                //shut down load thread
                backgroundWorkerLoader.CancelAsync();
                for (int i=100;i > 0; i--){
                        // just wait. give the thread 10 seconds to shutdown.
                        if (!backgroundWorkerLoader.IsBusy){
                            break;
                        }
                        Application.DoEvents();
                        Thread.Sleep(100);
                        if (i==1){
                    // return here.already tried to kill thread 10_sec
                            Console.WriteLine("Loader Thread would not die");
                            return false;
                        } 
                    }//end for 10_sec
            }//end if backgroundWorkerLoader is busy
            
            // Reached only when every worker has been seen idle.
            return true;
        }//end Stop Threads

        /// <summary>
        /// Nothing starts when InitThreads returns false. Otherwise the loader runs first, inline
        /// or as a worker according to gDisableThread[6], then a 1 s sleep, then the enabled
        /// channel and test list workers. In both loader modes LoaderCheckProgress runs once:
        /// inside the loader worker, or here after the other workers have been started.
        /// </summary>
        void StartThreads(){
            if (!oGlue.InitThreads()){
                //there is already a running process of DiagGlue.exe
                return;
            }
            else{
              
                // Inline mode makes StartThreads, and so the START routine, wait for LoadRTSDiags
                // to finish.
                if (!gDisableThread[6]){
                    backgroundWorkerLoader.RunWorkerAsync();
                }else{
                    backgroundWorkerLoader_DoWork();
                }
                //wait for the loader to realize we are loading
                Thread.Sleep(1000);
                if (!gDisableThread[1]){
                    backgroundWorker1.RunWorkerAsync();
                }
                if (!gDisableThread[2]){
                    backgroundWorker2.RunWorkerAsync();
                }
                if (!gDisableThread[3]){
                    backgroundWorker3.RunWorkerAsync();
                }
                if (!gDisableThread[4]){
                    backgroundWorker4.RunWorkerAsync();
                }
                if (!gDisableThread[5]){
                    TestListThread.RunWorkerAsync();
                }
                // Boot progress is watched here only when the loader ran inline; the loader worker
                // does its own check.
                if (gDisableThread[6]){
                    LoaderCheckProgress();
                }
            }
        }//end startThreads

        void SetTxtBox(string newText){
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (this.tailFileContentsTextbox.InvokeRequired){
                this.tailFileContentsTextbox.Invoke(
                    new Action<string>(SetTxtBox), new object[]{newText});
            }
            else{
                //this text is already printed in most cases
                tailFileContentsTextbox.Text = newText;
                // Moving the caret to the end and scrolling keeps the newest text in view after a
                // full replace.
                tailFileContentsTextbox.SelectionStart = tailFileContentsTextbox.TextLength;
                tailFileContentsTextbox.ScrollToCaret();
            }
        }//end SetTxtBox

        /// <summary>
        /// Invoke is synchronous, so a caller on another thread waits until the UI thread has
        /// appended the text.
        /// </summary>
        void AppendTxtBox(string newText){
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (this.tailFileContentsTextbox.InvokeRequired){
                this.tailFileContentsTextbox.Invoke(
                    new Action<string>(AppendTxtBox), new object[]{newText});
            }
            else{
                //this text is already printed in most cases
                tailFileContentsTextbox.AppendText(newText);
            }
        }//end AppendTxtBox

      /// <summary>
      /// Keeps the text box within its MaxLength. An oversized chunk keeps only its last MaxLength
      /// characters; otherwise the oldest text is cut so old plus new fits. For example, with the
      /// default MaxLength of 32767, 32000 characters shown and 1000 arriving, the total of 33000
      /// is 233 over, so the first 233 characters are removed before the append. Any exception is
      /// written to the console and dropped.
      /// </summary>
      void myTail_MoreData(object tailObject, string newData){
        try{  //process first X bytes of file
        int mTbox = tailFileContentsTextbox.MaxLength;
        if(newData.Length > mTbox){
            //trim the new string added to our box if its too big already.
            newData = newData.Remove(0, newData.Length-mTbox);
        }
            string TBXTText = tailFileContentsTextbox.Text;
            int TBXTLength  = TBXTText.Length + newData.Length;

            if (TBXTLength > mTbox){
                //trim the log before we add more
                SetTxtBox(tailFileContentsTextbox.Text.Remove(0, TBXTLength - mTbox));
            }
            // Going through AppendTxtBox marshals the append when the Tail event is raised off the
            // UI thread.
            AppendTxtBox(newData);
        }
        catch (Exception e){
            Console.WriteLine("Exception: {0}, {1}","myTail_MoreData()", e.Message);
        }
    }//End myTail_MoreData

   /// <summary>
   /// Stops the current tail, maps the selected position to a file in the diag log folder and
   /// starts tailing it; the search state is reset because positions in the old text do not apply
   /// to the new file.
   /// </summary>
   private void LogList_SelectedIndexChanged(object sender, EventArgs e){
      //turn off tail file
      if (myTail != null){
         myTail.Stop();
      }
      String tFile ="c:\\profile\\diag\\";
      String Item  = "";
      int index    = LogList.SelectedIndex;
      // A negative index, as when nothing is selected, becomes a selection of 0 and the method
      // returns; that assignment raises this event again, which then loads the first log.
      if (index > LogList.Items.Count || index < 0){
         index = 0;
         LogList.SelectedIndex = 0;
         return;
      }
      Item = tFile + gLogs[index];
      // Cleared so the new file's text is not appended after the old one.
      tailFileContentsTextbox.Clear();
      if (mFirst){
         myTail = new Tail(Item);
         myTail.MoreData += new Tail.MoreDataHandler(myTail_MoreData);
         mFirst = false;
      }
      else{
         myTail.filename = Item;
      }
      myTail.Start();
      //reset Search vars
      gCurrentSearchPos = 0;
      glastsearch = lastsearch_t.eNone;
      
      //update find buttons
      if (tailFileContentsTextbox.Text.Length == 0){
          // The box was cleared above, so the find buttons stay off unless text has already
          // arrived by this point.
          NextButton.Enabled = false;
          prevbutton.Enabled = false;
      }
      else{
          NextButton.Enabled = true;
          prevbutton.Enabled = true;
      }
   }//end LogList_SelectedIndexChanged
   /// <summary>
   /// Any click on the list stops automatic rotation and enables the find buttons regardless of
   /// content.
   /// </summary>
   private void LogList_MouseClick(object sender, MouseEventArgs e){
      gDisable = true;
      prevbutton.Enabled = true;
      NextButton.Enabled = true;
   }//end LogList_MouseClick

   private void groupBox1_Enter(object sender, EventArgs e){

   }
   //get Status
   private void timer1_Tick(object sender, EventArgs e){
   //Declare vars
      string curText = "";
      // Each tick reads the overall slot, may rotate the shown log, and updates Result. It adds
      // newly live log entries, refreshes the five status rows and answers prompts, may rerun,
      // shows the FPGA modes and re-enables START once the loader is idle.
      LogList.Refresh();
   //end declarations
      status mStatus = (status) oGlue.SemGetResults(99);

      // gSkip counts down one per tick; when it is 0 and rotation is on, the selection moves to
      // the next log, wrapping from the last entry to 0, and the count restarts at 6. With the 500
      // ms interval and rotation on throughout, that is one step every seven ticks, about 3.5 s.
      if (gSkip <= 0 && !gDisable){
         //Update the Message Box
         int index = LogList.SelectedIndex;
         int max   = LogList.Items.Count;
         if (index == max-1){
            index = 0;
         } else index++;
         LogList.SelectedIndex = index;
         gSkip = 6;
      } else gSkip--;
   //Get Overall pass or fail
      string mResult = "N/A";
      // Defaults stay for any value the switch does not list, so gone shows "N/A" on green; blink
      // shows empty text on green, so alternating blink with another value makes the label flash.
      Color mColor = Color.Lime;
      String current = Result.Text;


      switch (mStatus){
         case status.pass:
            mResult = "PASS";
            mColor  = Color.Lime;
            break;
         case status.fail:
            mResult = "FAIL";
            mColor  = Color.Red;
            break;
         case status.run:
         case status.load:
            mResult = "RUN";
            mColor  = Color.Lime;
            break;
        case status.blink:
            mResult = "";
            break;
      }//end switch

      // Colour follows text, so comparing the text alone decides whether to repaint.
      if (current != mResult){
          //no need to update screen constantly
          Result.Text = mResult;
          Result.BackColor = mColor;
      }

      int i = 0;

          // Appends to LogList each label whose flag is true but that is not yet listed; entries
          // whose flag is false are left in place. FindString matches a case-insensitive prefix,
          // so "Codec Ch 1" is not found when looking for "Codec Ch 2".
          for (i = 0; i < CountFRUItems(); i++){
            bool bFound = false;
            bool bActive = false;

            int  index   = LogList.FindString(FRUList[i]); 
            if (index != -1){
               bFound = true;
            }
      
            //Check list of actives for CC cards
            bActive = CheckFRUItem(i);

            if (bActive && !bFound){
               LogList.Items.Add(FRUList[i]);
            }
          }
      //now update status code next to msg box log file

      int result = 0;
      // Row item of statusbox1 shows result key item, keys 0 to 4; a row is rewritten only when
      // its word changes, which avoids redrawing on every tick.
      for (int item = 0; item < 5; item++){
         
         curText = statusbox1.Items[item].ToString();
         result  = oGlue.SemGetResults(item);
         // StatusText is indexed by the raw result value, so its order must match the status enum:
         // 0 fail, 1 pass, 2 run, 3 load, 4 gone shown as "empty", 5 blink.
         string newText = StatusText[result];
         if (curText != newText){
            //no need to update screen constantly
            UpdateListBoxItem(statusbox1, newText, item);
         }//end if !=
      }//End for
      LogList.Refresh();

      if   (oGlue.SemGetPrompt(1) == 1){
         // As with prompt 2 below, the timer is stopped while the box is up. The request is
         // cleared with state 2 and the answer, "Yes" or "No", as its message.
         timer1.Enabled = false;
         DialogResult answer = MessageBox.Show(oGlue.GetPromptMessage(1),"Question", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
         oGlue.SemSetPrompt(1,2,answer.ToString());
         timer1.Enabled = true;
      }

      if   (oGlue.SemGetPrompt(2) == 1){
         // MessageBox runs its own message loop, so without stopping the timer further ticks would
         // fire while the box is open and could open more boxes.
         timer1.Enabled = false;
         MessageBox.Show(this,oGlue.GetPromptMessage(2),"Attention",MessageBoxButtons.OK, MessageBoxIcon.Question);
         oGlue.SemSetPrompt(2,2,"");
         timer1.Enabled = true;
      }

      // The 1 s sleep blocks the UI thread; the caption is then restored, normally to "ReStart",
      // so the rerun rereads the carrier test list.
      if (gResetTest && (mStatus == status.pass)){
         //re-run test - but only during pass
         string oldstate = startTailButton.Text;
         startTailButton.Text = "Auto";

         Thread.Sleep(1000);
         startTailButton.Text = oldstate;
         startTailButton_MouseUp();
      }

      // Shows whether oGlue reports the alternate media and codec FPGA images, refreshed on every
      // tick.
      if (oGlue.bAltmediafpga){
          lMediamsg.Text = "alt";
      }//end if alt
      else{
          lMediamsg.Text = "std";
      }
      if (oGlue.AltCodecFpgaEnabled){
          lCodecmsg.Text = "alt";
      }//end if alt
      else{
          lCodecmsg.Text = "std";
      }

      // In the default inline loader mode this worker is not busy, so START is re-enabled on the
      // first tick after the START routine returns.
      if (backgroundWorkerLoader.IsBusy){
          //do not allow start button until loader finished
          return;         
      }else   {
         startTailButton.Enabled = true;
      }
   }//End timer1_tick

   /// <summary>
   /// BeginUpdate and EndUpdate hide the intermediate redraws, and the finally makes sure drawing
   /// resumes even if the index is out of range.
   /// </summary>
   private void UpdateListBoxItem(ListBox lb, Object item, int index)
   {
        lb.BeginUpdate();
        try
        {
            // first paint it unselected
            lb.ClearSelected();   
            // Update the Item
            lb.Items[index] = item;
        }
        finally
        {
            lb.EndUpdate();
        }
   }

   /// <summary>
   /// An out-of-range index throws before the release, so the catch releases instead and returns
   /// false.
   /// </summary>
   private bool CheckFRUItem(int fru){
      bool result = false;
      try {
         mFRUSem.WaitOne();
         result = FRUListActv[fru];
         mFRUSem.Release();
         return result; 
      }
      catch (Exception e){
         Console.WriteLine("Exception: CheckFRUItem, %s", e.Message);
         mFRUSem.Release();
         return result;
      }
   }//end CheckFRUItem

   /// <summary>
   /// Counts every slot whether true or false, so with the six-entry array it returns 6 and the
   /// timer loop visits all six labels.
   /// </summary>
   private int CountFRUItems(){
      mFRUSem.WaitOne();
      int result = 0;
      foreach (bool item in FRUListActv){
         result++;
      }
      mFRUSem.Release();
      return result;
    }

   /// <summary>
   /// Add and remove set or clear one flag under mFRUSem so the workers and the timer do not
   /// interleave on the array.
   /// </summary>
   private void AddFRUItem(int fru){
      mFRUSem.WaitOne();
      FRUListActv[fru] = true;
      mFRUSem.Release();
   }

   private void RemoveFRUItem(int fru){
      mFRUSem.WaitOne();
      FRUListActv[fru] = false;
      mFRUSem.Release();
   }

   /// <summary>
   /// Runs on a channel worker: CreateIPM blocks that thread, and when it returns, entry ch+1 is
   /// marked inactive; channel 3 clears entry 4, "Codec Ch 3".
   /// </summary>
   private void StartThread(int ch){ 
      oGlue.CreateIPM(ch);
         RemoveFRUItem(ch+1);
   }//end StartThread

   private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e){
      StartThread(1);
   }


   private void backgroundWorker2_DoWork(object sender, DoWorkEventArgs e){
      StartThread(2);
   }
  
   private void backgroundWorker3_DoWork(object sender, DoWorkEventArgs e){
      StartThread(3);
   }
  
   private void backgroundWorker4_DoWork(object sender, DoWorkEventArgs e){
      StartThread(4);
   }
   private void backgroundWorker4_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e){
   }

  private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e){
  }
  private void TestList_Click(object sender, EventArgs e){
     if (oGlue == null){
        Console.WriteLine("Could not load diagglue.dll");
      }
   }


  
  /// <summary>
  /// Runs on TestListThread: shows a placeholder, waits in 100 ms steps until oGlue reports the
  /// test list done or a kill is signalled, then lists the entries, each checked.
  /// </summary>
  private unsafe void TestListThread_DoWork(object sender, DoWorkEventArgs e){
     CodecTests.Items.Clear();
     CodecTests.Items.Add("Awaiting Valid Testlist",false);
     CodecTests.Enabled = false;
     CodecTests.Refresh();
     
     while ((!oGlue.gTestlistdone || oGlue == null) && !oGlue.SemGetKill()){
         Thread.Sleep(100);
     }//end while

     int size  = oGlue.GetListSize();
     string line = "empty";
     CodecTests.Items.Clear();
     // Entries 1 to size-1 are read, so size 5 gives indexes 1 to 4, four items; each call yields
     // a pointer to an ANSI string that PtrToStringAnsi copies into a managed string.
     for (int i=0; i < size-1; i++){
         line = Marshal.PtrToStringAnsi(new IntPtr(oGlue.GetTestList(i+1)));
         CodecTests.Items.Add(line, true);
     }
     CodecTests.Refresh();
     CodecTests.Enabled = true;
  }//end TestListThread_DoWork

   /// <summary>
   /// Asks oGlue for items from index 1 upward and adds each, checked, until the value "end" comes
   /// back; "end" itself is not added.
   /// </summary>
   private void CarrierTestList(){
         CarrierTests.Items.Clear();
         string my_li = "";
         int i = 1;
         //0 based test table list
         my_li = oGlue.GetTestListItem(i);
         while (my_li != "end"){
             CarrierTests.Items.Add(my_li, true);
             i++;
             my_li = oGlue.GetTestListItem(i);
         }
     
         CarrierTests.Refresh();
         CarrierTests.Enabled = true;
   }//end CarrierTestList

  /// <summary>
  /// Index 0 shows the carrier list and hides the codec list; any other index does the reverse.
  /// </summary>
  private void comboBox1_SelectedIndexChanged(object sender, EventArgs e){
     if (comboBox1.SelectedIndex == 0){
        CarrierTests.Visible = true;
        CodecTests.Visible   = false;
        return;
     }
     //else codecs selected...
     CarrierTests.Visible = false;
     CodecTests.Visible   = true;
  }//end comboBox1_SelectedIndexChanged

  /// <summary>
  /// Stops the application service, then statussvr, polling each every 500 ms until Stopped or
  /// 30 s have passed, then waits another 2 s. A service that is not installed ends the stopping.
  /// This runs on the UI thread from the constructor, which is why the Wait form is shown around
  /// it.
  /// </summary>
  private void StopServices(){
          //shutdown services in order.


      try{
             //---  Services list is:
             //    AppService    (services/appserver)
             //    statussvr     (bin/services/statussvr)
             //
             servcon1.ServiceName = "IxmeZo AppService";
             // A stop is sent only from Running or StopPending; in any other state the code goes
             // straight to the wait loop.
             if (servcon1.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Running)||
                 servcon1.Status.Equals(System.ServiceProcess.ServiceControllerStatus.StopPending) ){
                 servcon1.Stop();
             }
             // The wait gives up after 60 polls, so a paused, starting or stuck service cannot hang
             // the startup.
             int polls = 0;
             // ServiceController caches Status, so Refresh is needed on each pass for the loop to
             // see the service reach Stopped.
             while( (servcon1.Status != System.ServiceProcess.ServiceControllerStatus.Stopped) && (polls++ < 60)){
                 System.Threading.Thread.Sleep(500);
                 servcon1.Refresh();
             }
             // Renaming the controller points it at the second service; the same stop-and-wait
             // steps follow.
             servcon1.ServiceName = "statussvr";
             if (servcon1.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Running) ||
                 servcon1.Status.Equals(System.ServiceProcess.ServiceControllerStatus.StopPending)){
                 servcon1.Stop();
             }
             polls = 0;
             while (servcon1.Status != System.ServiceProcess.ServiceControllerStatus.Stopped && (polls++ < 60)){
                 System.Threading.Thread.Sleep(500);
                 servcon1.Refresh();
             }
             //stop statussvr - we want 5_channels to have control control
             System.Threading.Thread.Sleep(2000);
      
      }catch(System.ComponentModel.Win32Exception e){
                 Console.WriteLine("CYNEBEX System Status Server could not be stopped: %s",e.Message);
      }
      catch(System.ComponentModel.InvalidAsynchronousStateException e){
                 Console.WriteLine("CYNEBEX System Status Server could not be stopped: %s",e.Message);
      }
      catch(InvalidOperationException e){
                 Console.WriteLine("CYNEBEX System Status Server could not be stopped: {0}",e.Message);
      }
      
      return;

  }//end StopServices

     private void TailForm_FormClosed(object sender, FormClosedEventArgs e) {
         MessageBox.Show("The system should be restarted before using AppCenter again", 
             "Attention", MessageBoxButtons.OK, MessageBoxIcon.Warning);
     }//End TailForm_FormClosed

     private void button1_Click(object sender, EventArgs e) {
     }

     private void comboBox2_SelectedIndexChanged(object sender, EventArgs e) {

     }

     /// <summary>
     /// Reads the manufacturing ini, builds an XML and a text summary of results, zips the six logs
     /// with zip.exe and, outside factory mode, stops there. In factory mode it pings the archive
     /// host, copies the zip into a per-serial folder on its share under a timestamped name,
     /// deletes the local zip and writes the XML beside it. Returns false after reporting a
     /// failure.
     /// </summary>
     private bool archiveLogs() {
         string machinename    = "archivehost.example";
         string serialnum      = "";
         string productname    = "";
         string processname    = "";
         string processtask    = "";
         string operatorID     = "";
         TextReader reader     = null; 
         const string file     = "c:\\profile\\config\\mfginfo.ini";
         string line = "start"; //init it to something other than null.

         try{
         reader = new StreamReader(file);
         // line starts non-null so the loop runs; each value is the line right after its header,
         // e.g. "[serial]" followed by "X1" sets serialnum to "X1". At end of file ReadLine
         // returns null, which matches no case, and the loop ends.
         while(line != null){
             line = reader.ReadLine();
             switch(line){
                 case "[serial]":
                     serialnum   = reader.ReadLine();     
                     break;
                 case "[product]":
                     productname = reader.ReadLine();     
                     break;
                 case "[process]":
                     processname = reader.ReadLine();     
                     break;
                 case "[task]":
                    processtask = reader.ReadLine();     
                    break;
                 case "[operator]":
                     operatorID = reader.ReadLine();     
                     break;
             }//end switch
         }//end while
         }catch (Exception e){
             // A missing or unreadable ini file is reported and ends the archive.
             oGlue.reportInfoGUI("Warning: " + e.Message + "\n");
             if (reader != null) reader.Close();
             return false;
         }
         reader.Close();

         // get the time for the file name.
         DateTime thetime = DateTime.Now;
         // Hyphens keep colons and slashes out of the file name, e.g. 14:05:09 becomes "14-05-09".
         string  datestring = thetime.ToString("MM-dd-yyyy"); // This is the string used to name the log file.
         string  timestring = thetime.ToString("HH-mm-ss"); // This is the string used to name the log file.
      
         string systaginfo = ""; // This is the string to be written in the xml file.
         string syslog     = ""; // This is the string to be written in the mfg log.
         systaginfo += "<System_Info>\r\n";
         systaginfo += "<Serial_Number>" + serialnum + "</Serial_Number>\r\n";
         systaginfo += "<Product_Name>" + productname + "</Product_Name>\r\n";
         systaginfo += "<Process_Name>" + processname + "</Process_Name>\r\n";
         systaginfo += "<Process_Task>" + processtask + "</Process_Task>\r\n";
         systaginfo += "<Operator_ID>" + operatorID + "</Operator_ID>\r\n";
         systaginfo += "<Overall_Result>";
         systaginfo += StatusText[oGlue.SemGetResults(99)].ToUpper();
         systaginfo += "</Overall_Result>\r\n";
                 // Starts at 1 to skip Summary; entry fru reads result key fru-1, so Carrier uses
                 // key 0 and "Codec Ch 1" key 1, matching the channel keys LoaderCheckProgress
                 // sets. Tags replace spaces, so "Codec Ch 1" becomes <Codec_Ch_1>.
                 for (int fru=1;fru < FRUListActv.Length; fru++){             
               //open indiv details here                  
                  systaginfo += "<" + FRUList[fru].Replace(" ","_") + ">";
                  if (FRUListActv[fru]){
                     systaginfo += StatusText[oGlue.SemGetResults(fru-1)].ToUpper();
                  }
                  else
                  {
                     systaginfo += "Not Present";
                  }
                  systaginfo += "</" + FRUList[fru].Replace(" ","_") + ">\r\n";
               }
   
         systaginfo += "</System_Info>\r\n";

         oGlue.reportInfoGUI("System Info  \n");
         oGlue.reportInfoGUI("Serial Number:  "+serialnum+"\n");
         oGlue.reportInfoGUI("Product Name :  "+productname+"\n");
         oGlue.reportInfoGUI("Process Name :  "+processname+"\n");
         oGlue.reportInfoGUI("Process Task :  "+processtask+"\n");
         oGlue.reportInfoGUI("Operator ID  :  "+operatorID+"\n");

         // Same per-entry mapping as the XML, written as "Label: RESULT" lines.
         for (int fru=1;fru < FRUListActv.Length; fru++){             
               //open indiv details here 
             string FRU = FRUList[fru] + ": ";
                  if (FRUListActv[fru]){
                      FRU = FRU + StatusText[oGlue.SemGetResults(fru-1)].ToUpper()+"\n";
                  }
                  else
                  {
                     FRU += "Not Present\n";
                  }
                  syslog = syslog + FRU;
         }        
         oGlue.reportInfoGUI(syslog + "\n");

         //zip file up.
         System.Diagnostics.Process zproc = new System.Diagnostics.Process();
         string zfile = "c:\\profile\\diag\\" + serialnum + ".zip";
         zproc.StartInfo.FileName = "zip.exe";
         // Quotes are stripped from the path before it is wrapped in quotes, so the zip path stays
         // one argument; the six log names are relative to the working directory set below.
         zproc.StartInfo.Arguments = "\"" + zfile.Replace("\"", "") + "\"" + " codecCH1.log codecCH2.log codecCH3.log codecCH4.log carrier.log diag.log";
         zproc.StartInfo.UseShellExecute = false;
         zproc.StartInfo.WorkingDirectory = "c:\\profile\\diag";
         zproc.StartInfo.CreateNoWindow = true;
         zproc.Start();
         // Waits at most 10 s for zip.exe and then continues whether or not it has exited.
         zproc.WaitForExit(10000);
         zproc.Dispose();
         // Outside factory mode the zip stays in the log folder and the method reports success.
         if(!gFactory){
             oGlue.reportInfoGUI("Archiving logs to " + zfile + ".\n");
             return true;
         }
         oGlue.reportInfoGUI("Archiving logs to " + machinename + ".\n");
         // Test Ping the machine first.
         //
         Ping pingsender = new Ping();
         try{
             // The timeout argument is in milliseconds, so the reply must come within 3 s.
             PingReply r = pingsender.Send(machinename,3000);
             if (r.Status != IPStatus.Success){
                 oGlue.reportInfoGUI("Warning: Ping failed to machine - " + machinename + "\n");
                 Console.WriteLine("Could not ping machinename: %s", machinename);
                 return false;
             }         
         }
         catch (Exception e){
             // Ping.Send wraps failures such as an unresolvable host name in a PingException,
             // whose inner exception supplies the message reported here.
             oGlue.reportInfoGUI("Warning: " + e.InnerException.Message + " - " + machinename + "\n");
             Console.WriteLine("%s: %s",e.InnerException.Message, machinename);
             return false;
         }
         string zfilename         = serialnum + ".zip";
         string logdir            = @"C:\profile\diag";
         // UNC path on the archive host; each serial number gets its own subfolder under it.
         string archivemachine    = @"\\" + machinename + @"\unite\test\test_failure_reports\servers";
         string zFilepath         = Path.Combine(logdir, zfilename);
         string archivepath       = Path.Combine(archivemachine, serialnum);

         string archiveLogFile    = "";
         string archiveTagFile    = "";

         try{         
            // A missing share root fails the archive, while a missing serial folder below it is
            // created.
            if (!(Directory.Exists(archivemachine))){
                oGlue.reportInfoGUI("Warning: " + archivemachine + "on " + machinename + "does not exist." + "\n");
                return false;
            }

            if (!(Directory.Exists(archivepath))){
             // Try to create the directory.
                Directory.CreateDirectory(archivepath);
            }
         
            // Names combine serial, process, task and the time and date stamps; serial S, process
            // P and task T at 14:05:09 give "S_P_T_[14-05-09][date].zip", with a matching .xml
            // name.
            archiveLogFile = archivepath + "\\" + serialnum + "_" + processname + "_" 
                              + processtask + "_[" + timestring + "][" + datestring + "].zip";
            archiveTagFile = archivepath + "\\" + serialnum + "_" + processname + "_" 
                              + processtask + "_[" + timestring + "][" + datestring + "].xml";
         
            // Overwrite is false, so an existing file of the same name throws an IOException that
            // the catch below reports.
            System.IO.File.Copy(zFilepath,archiveLogFile,false);

            if (!(System.IO.File.Exists(archiveLogFile))){
                oGlue.reportInfoGUI("Warning: Failed to copy log file archive to " 
                                                        + archiveLogFile + ".\n");
                return false;
            }

            //if copy is successful, delete the old log file
             System.IO.File.Delete(zFilepath);

            oGlue.reportInfoGUI("Logs archived to " + archiveLogFile + ".\n");


         
            // The XML is written after the local zip has been deleted, so a failure here returns
            // false with the logs already archived.
            System.IO.File.WriteAllText(archiveTagFile, systaginfo);
            return true; 
         }
         catch (Exception e){
             oGlue.reportInfoGUI("Warning: " + e.Message + "\n");
             return false;
         }

     }//end archiveLogs

     /// <summary>
     /// Disabled during the call because archiveLogs runs on the UI thread and can block on zip,
     /// ping and the network copy.
     /// </summary>
     private void ArchiveButton_MouseUp(object sender, MouseEventArgs e) {
         ArchiveButton.Enabled = false;
         if (!archiveLogs()){
             oGlue.reportInfoGUI("Warning: Archive Logs operation failed.\n");
         }
         ArchiveButton.Enabled = true;
     }

     /// <summary>
     /// Sets gFactory only when the registry value FactoryMode holds 1. A missing key returns at
     /// once; a missing value or one that is not a DWORD makes the int cast throw, and the catch
     /// closes the key, leaving gFactory false.
     /// </summary>
     private void CheckFactoryMode() {
         RegistryKey rfkMount = Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group");
         try {
             if (rfkMount == null){
                 return;
             }
             if ((int)rfkMount.GetValue("FactoryMode") == 1){
                 oGlue.reportInfoGUI("Diags are running in Factory Mode.\n");
                 gFactory = true;
             }
             rfkMount.Close();
         }catch (Exception){
             if (rfkMount != null){
                 rfkMount.Close();
             }
         }
     }

     /// <summary>
     /// Worker entry point; the parameterless form is also called inline from StartThreads.
     /// </summary>
     void backgroundWorkerLoader_DoWork(object sender, DoWorkEventArgs e) {
         backgroundWorkerLoader_DoWork();
     }
     // thread object needs to access
     void backgroundWorkerLoader_DoWork() {
         string result = "empty";
         // The overall slot is set to load first, which the timer displays as RUN.
         oGlue.SemSetResults(99,(int)status.load);

         int test = oGlue.LoadRTSDiags(0); 
    
         if (test != 0){
            oGlue.SemSetResults(99,(int)status.fail);
            // A nonzero code is looked up as a resource named "Error" plus the code, e.g. code 3
            // looks up "Error3"; with no such resource the raw number is reported.
            result = WinDiag.Properties.Resources.ResourceManager.GetString("Error" + test.ToString());
            if (result == null){
               oGlue.reportInfoGUI("Unknown Error: \n  Error:" + test.ToString() + "\n");
            }
            else {
               oGlue.reportInfoGUI("Error loading RTS images: \n  Error:" + result + "\n");
            }
         }//end if test
         //test for progress
            if (!gDisableThread[6]){
                // Only the worker path checks progress here; the inline path leaves it to
                // StartThreads.
                LoaderCheckProgress();
            }//end if

      }//end backgroundWorkerLoader_DoWork

     /// <summary>
     /// Counts the channels oGlue reports active, then polls the four channel keys up to 30 times
     /// at 500 ms, about 15 s, until as many have left load as there are active channels, or a kill
     /// is signalled. A channel not then in run is marked fail with its boot stage if active, or
     /// gone if not.
     /// </summary>
     void LoaderCheckProgress() {
         int index = 0;
         int active = 0;
         string msg = "";
         status[] chanStatus = { status.load, status.load, status.load, status.load };
         //first wait for all to be out of the load mode.
         for (int j=0; j < 4; j++){
             if (oGlue.FRUListActv(j+2)){
                 active++;
             }
         }
         // ready counts any of the four channels that left load, active or not, and is tested
         // after each sleep; with two active channels, a pass in which channels 1 and 3 report run
         // ends the loop. With no active channels the loop does not run, chanStatus stays load,
         // and all four channels are marked gone.
         for (int j = 0, ready = 0; j < 30 && ready < active; j++){
             ready = 0;
             // A kill returns without marking any channel.
             if (oGlue.SemGetKill()){
                 //return if kill.
                 return;
             }
             for (int i = 0; i < 4; i++){
                 chanStatus[i] = (status)(oGlue.SemGetResults(i + 1));
                 if (chanStatus[i] != status.load){
                     ready++;
                 }//end if
             }//end for
             //sleep for 0.5 seconds
             Thread.Sleep(500);
         }//end for j
         //diags bootup should be done by now
         for (int i = 0; i < 4; i++){
             if (chanStatus[i] != status.run){
                 // we died. need to check error code and update them
                 index = oGlue.GetBootProgress(i);
                 // The boot stage text comes from a resource named "Boot" plus the code from
                 // GetBootProgress; a missing resource leaves it blank in the message.
                 if (oGlue.FRUListActv(i + 2)){
                     //the card is enabled. should have come up
                     msg = WinDiag.Properties.Resources.ResourceManager.GetString("Boot" + index.ToString());
                     oGlue.reportInfoGUI("ERROR: Channel " + (i + 1) + " did not appear to boot. died at stage: " + msg + ".\n");
                     oGlue.SemSetResults(i + 1, (int)status.fail);
                 }//end if
                 else{
                     oGlue.SemSetResults(i + 1, (int)status.gone);
                 }
             }//end if
         }//end for i
     }//end LoaderCheckProgress

      //public structures

      public class frus{
         private   string   filename;
         private   string   FRU;
         private   bool     active;
      }

      /// <summary>
      /// Searches forward for the case-sensitive word "FAILED" from gCurrentSearchPos and selects
      /// it; when no later match exists nothing changes, so the search does not wrap.
      /// </summary>
      private void NextButton_Click(object sender, EventArgs e) {
          //get length of file
          int flen = tailFileContentsTextbox.Text.Length; 
          if (flen == 0){
              return;
          }
          //what was last needle
          string needle = "FAILED";
          int length = needle.Length;

          // After PREV the position is the start of the selected match, so it is moved past it: a
          // match at 100 with PREV last leaves 100, which becomes 106 here.
          if (glastsearch == lastsearch_t.ePrev && (gCurrentSearchPos + length) < flen){
              gCurrentSearchPos += length;
          }

          glastsearch = lastsearch_t.eNext;

          int i = tailFileContentsTextbox.Text.IndexOf(needle,gCurrentSearchPos);
          if (i < 0){
              return;
          }
          // The position moves to just after the match, so the next NEXT finds a later one.
          gCurrentSearchPos = i + length;
          tailFileContentsTextbox.Focus();
          tailFileContentsTextbox.Select();

          tailFileContentsTextbox.Select(i,length);
          tailFileContentsTextbox.ScrollToCaret();

      }//NextButton_Click

      /// <summary>
      /// Searches backward with LastIndexOf, which finds only matches ending at or before the start
      /// index; the position is left at the match start so the next PREV finds an earlier one.
      /// </summary>
      private void prevbutton_Click(object sender, EventArgs e) {
          //get length of file
          int flen = tailFileContentsTextbox.Text.Length;
          if (flen == 0){
              return;
          }
          //what was last needle
          string needle = "FAILED";
          int length = needle.Length;
          // After NEXT the position is just past the match; stepping back by its length, e.g. 106
          // to 100, puts it at the match start so the selected match is skipped.
          if (glastsearch == lastsearch_t.eNext && (gCurrentSearchPos-length) > 0){
              gCurrentSearchPos -= length;
          }

          // A position of 0 wraps the search to the end, so after a match at the very start the
          // next PREV begins again from the bottom.
          if (gCurrentSearchPos == 0){
              gCurrentSearchPos  = flen;  //reset to end of file
          }

          glastsearch = lastsearch_t.ePrev;

          //look for textfrom bottom up.
          int i = tailFileContentsTextbox.Text.LastIndexOf(needle,gCurrentSearchPos);
          if (i < 0){
              return;
          }
          gCurrentSearchPos = i;
          // The caret is first put up to 1000 characters before the match and scrolled into view
          // before the match is selected; a match at 4500 gives 3500, and matches before 1000 give
          // 0.
          tailFileContentsTextbox.Select(i > 1000 ? i-1000 : 0,0);
          tailFileContentsTextbox.ScrollToCaret();
          tailFileContentsTextbox.Focus();
          tailFileContentsTextbox.Select();
          tailFileContentsTextbox.Select(gCurrentSearchPos, length);
      }
}

}//end WinTail namespace
