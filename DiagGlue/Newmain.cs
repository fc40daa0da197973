using System;

/// <summary>
/// DiagGlue's link to its host: the window that drives it, the platform, and the GUI's reports,
/// which go to diag.log.
/// </summary>
public static class Newmain
{
    public static IntPtr gParentHandle;

    public static int GetPlatformNumber()
    {
        return DiagHardware.Device.PlatformNumber;
    }

    unsafe public static void s_reportInfoGUI(sbyte* message)
    {
        DiagGlue.Log("diag.log", new string(message));
    }
}

namespace std
{
    /// <summary>
    /// One entry of a published test list: an ANSI string in unmanaged memory.
    /// </summary>
    unsafe public struct StringList
    {
        public sbyte* Item;
    }
}

/// <summary>
/// The block of published data that pPubData points to; none of its callers read it.
/// </summary>
public struct PubData
{
}
