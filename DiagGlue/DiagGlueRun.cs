using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using DiagHardware;

/// <summary>
/// The diagnostics run: result slots, kill flag and operator prompts shared with the window's
/// worker threads, the carrier and codec tests, and the logs that the window tails.
/// </summary>
public partial class DiagGlue
{
    // Result values, in the order of the window's status enum.
    const int Fail = 0, Pass = 1, Run = 2, Load = 3;
    // Slot 0 is the carrier, 1 to 4 the codec channels, 99 the overall result.
    const int OverallSlot = 99;
    // Boot stages 0 (waiting for the RTS images) to 3; a booted channel is at stage 4.
    const int BootStages = 4;
    const string LogFolder = "c:\\profile\\diag\\";

    static readonly string[] carrierTests = { "carrier", "RTS Memory", "PCI Bus", "Genlock Reference", "Audio Crosspoint", "end" };
    static readonly string[] codecTests = { "codec", "Video Loopback", "Audio Loopback", "Compression Engine", "Timecode" };
    static readonly object logLock = new object();

    readonly object slotLock = new object();
    readonly object promptLock = new object();
    readonly int[] results = new int[OverallSlot + 1];
    readonly bool[] fitted = { true, false, false, false, false };
    readonly int[] bootProgress = new int[4];
    readonly int[] promptState = new int[3];
    readonly string[] promptMessage = { "", "", "" };
    volatile bool kill;
    volatile int runNumber;
    volatile bool rtsLoaded;
    unsafe std.StringList* codecList;

    ~DiagGlue()
    {
        FinalizeResources();
    }

    internal static void Log(string file, string text)
    {
        lock (logLock)
        {
            File.AppendAllText(LogFolder + file, text);
        }
    }

    public string GetDLLVer()
    {
        return typeof(DiagGlue).Assembly.GetName().Version.ToString();
    }

    public void PrintStartBanner()
    {
        string banner = "==== Diagnostics started " + DateTime.Now + ", DiagGlue " + GetDLLVer() + " ====" + Environment.NewLine;
        Log("diag.log", banner);
        Log("carrier.log", banner);
    }

    public void printRTSStartBanner()
    {
        for (int channel = 1; channel <= 4; channel++)
        {
            Log("codecCH" + channel + ".log", "==== RTS diagnostics started " + DateTime.Now + " ====" + Environment.NewLine);
        }
    }

    /// <summary>
    /// Records the fitted channels and readies the slots of a new run: every channel waits in
    /// load until it boots, and the window's loader check marks those that don't. The loops of an
    /// earlier run stop.
    /// </summary>
    public void SetupFRUS()
    {
        lock (slotLock)
        {
            runNumber++;
            rtsLoaded = false;
            results[0] = Load;
            results[OverallSlot] = Load;
            for (int channel = 1; channel <= 4; channel++)
            {
                fitted[channel] = Device.ChannelFitted(channel);
                results[channel] = Load;
                bootProgress[channel - 1] = 0;
            }
        }
    }

    /// <summary>
    /// Takes the window's FRU index: 2 to 5 are codec channels 1 to 4.
    /// </summary>
    public bool FRUListActv(int fru)
    {
        return fitted[fru - 1];
    }

    public int SemGetResults(int slot)
    {
        lock (slotLock) return results[slot];
    }

    /// <summary>
    /// A part's result also settles the overall one: fail when any fitted part failed, pass when
    /// every one passed. An overall fail stays for the run.
    /// </summary>
    public void SemSetResults(int slot, int result)
    {
        lock (slotLock)
        {
            results[slot] = result;
            if (slot == OverallSlot || results[OverallSlot] == Fail) return;
            bool allPassed = true;
            for (int part = 0; part < fitted.Length; part++)
            {
                if (!fitted[part]) continue;
                if (results[part] == Fail)
                {
                    results[OverallSlot] = Fail;
                    return;
                }
                allPassed &= results[part] == Pass;
            }
            if (allPassed) results[OverallSlot] = Pass;
        }
    }

    public bool SemGetKill()
    {
        return kill;
    }

    public void SemSetKill(bool killed)
    {
        kill = killed;
    }

    public int SemGetPrompt(int prompt)
    {
        lock (slotLock) return promptState[prompt];
    }

    public void SemSetPrompt(int prompt, int state, string message)
    {
        lock (slotLock)
        {
            promptState[prompt] = state;
            promptMessage[prompt] = message;
        }
    }

    public string GetPromptMessage(int prompt)
    {
        lock (slotLock) return promptMessage[prompt];
    }

    /// <summary>
    /// Loads the RTS images; gives 0 or the device's error code.
    /// </summary>
    public int LoadRTSDiags(int image)
    {
        int error = Device.LoadRts();
        bAltmediafpga = Device.AltMediaFpga;
        AltCodecFpgaEnabled = Device.AltCodecFpga;
        rtsLoaded = error == 0;
        Log("diag.log", "RTS image load " + (rtsLoaded ? "PASSED" : "FAILED, error " + error) + Environment.NewLine);
        return error;
    }

    public int GetBootProgress(int channelIndex)
    {
        return bootProgress[channelIndex];
    }

    /// <summary>
    /// Boots a fitted channel and runs its codec tests, then holds the channel, with its result,
    /// until its run is stopped by the kill flag or the next SetupFRUS; the window keeps it present
    /// while this has not returned. Gives 0 when the tests ran, -1 at once when the channel is not
    /// fitted, and -1 when it did not boot or the run was stopped before the tests ended.
    /// </summary>
    public int CreateIPM(int channel)
    {
        int run = runNumber;
        if (!fitted[channel]) return -1;
        string log = "codecCH" + channel + ".log";
        for (int stage = 0; stage < BootStages; stage++)
        {
            bootProgress[channel - 1] = stage;
            if (Stopped(run)) return -1;
            if (!(stage == 0 ? rtsLoaded : Device.BootStage(channel, stage)))
            {
                Log(log, "Boot FAILED at stage " + stage + Environment.NewLine);
                SemSetResults(channel, Fail);
                while (!Stopped(run)) Thread.Sleep(100);
                return -1;
            }
        }
        bootProgress[channel - 1] = BootStages;
        SemSetResults(channel, Run);
        bool passed = RunTests(run, codecTests, log);
        if (Stopped(run)) return -1;
        SemSetResults(channel, passed ? Pass : Fail);
        Log("diag.log", "Codec Ch " + channel + ": " + (passed ? "PASSED" : "FAILED") + Environment.NewLine);
        while (!Stopped(run)) Thread.Sleep(100);
        return 0;
    }

    /// <summary>
    /// Runs the carrier tests on a thread of their own.
    /// </summary>
    public void StartCarrierDiags()
    {
        int run = runNumber;
        new Thread(() =>
        {
            SemSetResults(0, Run);
            bool passed = RunTests(run, carrierTests, "carrier.log");
            if (Stopped(run)) return;
            SemSetResults(0, passed ? Pass : Fail);
            Log("diag.log", "Carrier: " + (passed ? "PASSED" : "FAILED") + Environment.NewLine);
        }) { IsBackground = true }.Start();
    }

    bool Stopped(int run)
    {
        return kill || run != runNumber;
    }

    bool RunTests(int run, string[] tests, string log)
    {
        bool allPassed = true;
        for (int i = 1; i < tests.Length && tests[i] != "end" && !Stopped(run); i++)
        {
            if (tests[i] == Device.PromptTest) AskOperator(run, tests[i]);
            bool passed = Device.RunTest(tests[i]);
            Log(log, tests[i].PadRight(24, '.') + (passed ? " PASSED" : " FAILED") + Environment.NewLine);
            allPassed &= passed;
        }
        return allPassed;
    }

    /// <summary>
    /// Raises prompt 2 and waits until the window answers it.
    /// </summary>
    void AskOperator(int run, string test)
    {
        lock (promptLock)
        {
            SemSetPrompt(2, 1, test + " needs the operator: check its connections, then press OK.");
            while (SemGetPrompt(2) == 1 && !Stopped(run)) Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Publishes the codec test list; entry 0 names the list.
    /// </summary>
    unsafe public void GetTestOptions()
    {
        if (codecList == null)
        {
            codecList = (std.StringList*)Marshal.AllocHGlobal(codecTests.Length * sizeof(std.StringList));
            for (int i = 0; i < codecTests.Length; i++)
            {
                codecList[i].Item = (sbyte*)Marshal.StringToHGlobalAnsi(codecTests[i]);
            }
        }
        gListSize = codecTests.Length;
        pTestlist = codecList;
        gTestlistdone = true;
    }

    unsafe public sbyte* GetTestList(int index)
    {
        return pTestlist[index].Item;
    }

    /// <summary>
    /// The carrier test table; "end" follows its last test.
    /// </summary>
    public string GetTestListItem(int index)
    {
        return index < carrierTests.Length ? carrierTests[index] : "end";
    }

    unsafe public void FinalizeResources()
    {
        if (codecList == null) return;
        for (int i = 0; i < codecTests.Length; i++)
        {
            Marshal.FreeHGlobal((IntPtr)codecList[i].Item);
        }
        Marshal.FreeHGlobal((IntPtr)codecList);
        codecList = null;
        pTestlist = null;
    }
}
