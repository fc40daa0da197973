/*
 * Keeps static thread state: a liveness flag and a call counter, which the static constructor
 * resets.
 */
using System;

public partial class GenThread
{
    public static Boolean ThreadLive = false;
    public static int Threadcall;
    public GenThread()
    {
    }
    static GenThread()
    {
        GenThread.Threadcall = 0;
        GenThread.ThreadLive = false;
    }
}
