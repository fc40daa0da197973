/*
 * Deletes one asset from the local media server, named by a command-line UML, then signals a
 * waiting caller through a named Win32 event. Main reads /signal and /uml, opens the event, builds
 * a query URI from the UML, connects with a new session, gets a media manager and deletes the
 * asset if it exists. The static event handle and the two connection objects are shared with
 * CloseConnections, which every exit path and the Ctrl+C handler go through to set the event and
 * close whatever was opened.
 */
using System;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.MediaMgr;

namespace DeleteAsset
{
    class Program
    {
        /// <summary>
        /// Exit code used on every failure path; a normal return leaves the default exit code.
        /// </summary>
        const int EXIT_FAILURE = -1;
        static AppServerMgrProxy mgrProxy = null;
        static IAppServer connection = null;
        static IntPtr eventHandle = IntPtr.Zero;
        const string strHostName = "localhost";
        /// <summary>
        /// Prefix of the asset query URI; Main appends the part of the UML that starts one
        /// character before its last colon.
        /// </summary>
        const string strBaseClipUri = @"edl/cmf//localhost/";
        const string strAppName = "FTP Cleanup";

        [System.Runtime.InteropServices.DllImport("Kernel32.dll", SetLastError = true, EntryPoint = "OpenEvent")]
        static extern IntPtr OpenEvent(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool SetEvent(IntPtr hEvent);

        static void Main(string[] args)
        {
            //not supported in Windows CE
            Console.CancelKeyPress += new ConsoleCancelEventHandler(ExitHandler);

            GrassValley.Mseries.MetadataSrv.LogAccess.LogMsg("DeleteAsset called.");

            System.Threading.Thread.Sleep(100);
            System.Windows.Forms.Application.DoEvents();

            String strUML = "";
            String pchSignalName = "";
            String strQueryUri = "";

            // Each flag takes the next argument as its value, so a flag in last position is
            // ignored because i + 1 is not less than the length. A repeated flag overwrites the
            // earlier value.
            for (int i = 0; i < args.GetLength(0); i++)
            {
                GrassValley.Mseries.MetadataSrv.LogAccess.LogMsg("arg{0}: {1}", i.ToString(), args[i]);
                if (args[i].CompareTo("/signal") == 0 && i + 1 < args.Length)
                {
                    pchSignalName = args[i + 1];
                    // SYNCHRONIZE plus EVENT_MODIFY_STATE; the modify right is what SetEvent needs
                    // on this handle.
                    uint SYNCHRONIZE = 0x00100000;
                    uint EVENT_MODIFY_STATE = 0x0002;
                    eventHandle = OpenEvent(SYNCHRONIZE | EVENT_MODIFY_STATE, false, pchSignalName);
                    // On failure the handle stays IntPtr.Zero and the run carries on rather than
                    // exiting.
                    if (eventHandle == IntPtr.Zero)
                    {
                        Console.WriteLine("Failed to get event for handle {0}.", pchSignalName);
                        GrassValley.Mseries.MetadataSrv.LogAccess.LogMsg("Failed to get event for handle {0}.", pchSignalName);
                        System.Threading.Thread.Sleep(100);
                        System.Windows.Forms.Application.DoEvents();
                    }
                }
                else if (args[i].CompareTo("/uml") == 0 && i + 1 < args.Length)
                {
                    strUML = args[i + 1];
                }
            }

            // Shows usage when only "/signal <name>" was given (a set signal name needs both
            // arguments, so two in total) or for a lone "/?". CloseConnections still runs first,
            // so the caller's event is set.
            if ((args.Length <= 2 && pchSignalName != "") || (args.Length == 1 && args[0].CompareTo("/?") == 0))
            {
                Console.WriteLine("Example usage: DeleteAsset.exe /signal <signal name> /uml <asset UML>");
                GrassValley.Mseries.MetadataSrv.LogAccess.LogMsg("Example usage: DeleteAsset.exe /signal <signal name> /uml <asset UML>");
                CloseConnections();
                System.Environment.ExitCode = EXIT_FAILURE;
                System.Environment.Exit(System.Environment.ExitCode);
            }

            GrassValley.Mseries.MetadataSrv.LogAccess.LogMsg("UML: {0}", strUML);

            int iPos;
            // Worked example: UML "host/V:/dir/clip" has its last colon at index 6, Substring(5)
            // gives "V:/dir/clip", and the query URI becomes "edl/cmf//localhost/V:/dir/clip". An
            // empty UML, when no /uml was passed, has no colon and fails here.
            iPos = strUML.LastIndexOf(@":");
            if (iPos < 0)
            {
                Console.WriteLine("Unable to parse the supplied UML; missing volume string");
                GrassValley.Mseries.MetadataSrv.LogAccess.LogMsg("Unable to parse the supplied UML; missing volume string");
                GrassValley.Mseries.MetadataSrv.LogAccess.LogMsg("DeleteAsset - Unable to parse the supplied UML; missing volume string");
                System.Threading.Thread.Sleep(100);
                System.Windows.Forms.Application.DoEvents();
                CloseConnections();
                System.Environment.ExitCode = EXIT_FAILURE;
                System.Environment.Exit(System.Environment.ExitCode);
            }

            strQueryUri = strBaseClipUri + strUML.Substring(iPos - 1);

            mgrProxy = new AppServerMgrProxy();
            mgrProxy.SetHost(strHostName);
            mgrProxy.SetUserCredentials("administrator", "PASSWORD_PLACEHOLDER", "", false);
            mgrProxy.Connect();

            Boolean bNewSession = false;
            String ssName;

            try
            {
                // The GUID suffix gives every run its own session name; bNewSession is not read
                // afterwards.
                ssName = "FTP Cleanup-" + Guid.NewGuid().ToString();
                connection = mgrProxy.CreateAppServer(ssName, strAppName, out bNewSession);
                if (connection == null)
                {
                    Console.WriteLine("Failed to create an AppServer connection");
                    GrassValley.Mseries.MetadataSrv.LogAccess.LogMsg("DeleteAsset - failed to create an AppServer connection.");
                    CloseConnections();
                    System.Environment.ExitCode = EXIT_FAILURE;
                    System.Environment.Exit(System.Environment.ExitCode);
                }
            }
            catch (System.Runtime.Remoting.RemotingTimeoutException)
            {
                // Only a remoting timeout is caught here; any other exception from CreateAppServer
                // leaves Main without reaching CloseConnections.
                Console.WriteLine("Timed out when trying to connect to server");
                GrassValley.Mseries.MetadataSrv.LogAccess.LogMsg("DeleteAsset - Timed out when trying to connect to server");
                CloseConnections();
                System.Environment.Exit(EXIT_FAILURE);
            }

            //creat media mgr
            IMediaMgr6 mediaMgr = connection.CreateMediaMgr(strAppName) as IMediaMgr6;
            if (mediaMgr == null)
            {
                Console.WriteLine("Failed to create a media manager");
                GrassValley.Mseries.MetadataSrv.LogAccess.LogMsg("DeleteAsset - Failed to create a media manager");
                CloseConnections();
                System.Environment.ExitCode = EXIT_FAILURE;
                System.Environment.Exit(System.Environment.ExitCode);
            }
            // Deletes only when AssetExists is true; a missing asset is logged and the run still
            // ends normally with the event set.
            if (mediaMgr.AssetExists(strQueryUri))
            {
                GrassValley.Mseries.MetadataSrv.LogAccess.LogMsg("DeleteAsset - Calling delete asset on asset: " + strQueryUri);
                mediaMgr.DeleteAsset(strQueryUri);
            }
            else
            {
                GrassValley.Mseries.MetadataSrv.LogAccess.LogMsg("DeleteAsset - Asset: " + strQueryUri + " does not exist.");
            }

            // Normal end of the run: signals the caller and closes the session and the proxy.
            CloseConnections();
        }
        /// <summary>
        /// Ctrl+C handler. It does not set args.Cancel, so the process still ends after the event
        /// is set and the connections are closed.
        /// </summary>
        protected static void ExitHandler(object sender, ConsoleCancelEventArgs args)
        {
            Console.WriteLine("Kill signal caught. Exiting...");
            CloseConnections();
        }
        /// <summary>
        /// This can be called before either object exists, from the Ctrl+C handler or an early
        /// failure, so both are null-checked. Every end of the run passes here, so the waiting
        /// caller is signalled first, whether the asset was deleted or not.
        /// </summary>
        static void CloseConnections()
        {
            SetEvent(eventHandle); //Signal the calling C code that the 'Delete' is complete.
            if (connection != null)
            {
                // The session is closed before the proxy disconnects, because the session was
                // created through the proxy.
                connection.CloseConnection();
            }
            if (mgrProxy != null)
            {
                mgrProxy.Disconnect();
            }
        }
    }
}
