/*
 * Holds state shared between a UI and test routines, and forwards a few calls to Newmain. The
 * state is the test list pointer, semaphores, mode and prompt channel. InitThreads and KillThreads
 * both clear the test list and its done flag, and differ only in the value they pass to
 * SemSetKill.
 */
using System;
using System.Runtime.InteropServices;

public partial class DiagGlue
{
    public Boolean bAltmediafpga;
    public Boolean AltCodecFpgaEnabled;
   
    public void SendHandle(int parenthand)
    {
        Newmain.gParentHandle = (IntPtr)parenthand;
    }

    // test routines

    // test list to be provided by UI
    public Boolean gTestlistdone = false;
    unsafe public std.StringList* pTestlist = null;
    public int gListSize;

    unsafe public void *ghKillSemaphore;
    unsafe public void *ghResultSemaphore;
    
    public int eTestmode;
    
    public int gCurrPromptChan;
    
    unsafe public PubData* pPubData;

    unsafe public Boolean InitThreads()
    {
         
     SemSetKill(false);
     pTestlist = null;
     gTestlistdone=false;
      return true;

    }

    unsafe public Boolean KillThreads()
    {
             SemSetKill(true);
             pTestlist = null;
             gTestlistdone = false;
              return true;
    }

    public int GetListSize()
    {
        return gListSize;
    }

    public int GetPlatformID()
    {
        return Newmain.GetPlatformNumber();
    }

    unsafe public void reportInfoGUI(string message)
    {

        // The ANSI copy lives in unmanaged memory, so it is valid only for the duration of the
        // call and must be freed afterwards.
        sbyte* buf = (sbyte*)Marshal.StringToHGlobalAnsi(message);
        Newmain.s_reportInfoGUI(buf);
        Marshal.FreeHGlobal((IntPtr)buf);

    }
    public int rescanHW()
    {
        return 0; 
    }

    public void ReleaseResources()
    {
        // Suppressing finalization before the explicit release means the runtime will not also
        // finalize this object later.
        GC.SuppressFinalize(this);
        FinalizeResources();
    }

}
