// Stand-in for the client library of the video server's application server, which can't be had
// here. The media store is the folder that the environment variable MEDIA_STORE names; the asset
// that a query URI such as edl/cmf//localhost/V:clip1 names is the file or folder V/clip1 in it.
// LogAccess writes its lines to standard error.
using System;
using System.IO;

namespace GrassValley.Mseries.AppServer
{
    public interface IAppServer
    {
        object CreateMediaMgr(string appName);
        void CloseConnection();
    }

    public class AppServerMgrProxy
    {
        string host;
        bool connected;

        public void SetHost(string hostName) { host = hostName; }

        public void SetUserCredentials(string user, string password, string domain, bool encrypted) { }

        public void Connect() { connected = true; }

        public void Disconnect() { connected = false; }

        /// <summary>
        /// Throws RemotingTimeoutException when the proxy is not connected or the store is missing.
        /// </summary>
        public IAppServer CreateAppServer(string sessionName, string appName, out bool newSession)
        {
            string store = Environment.GetEnvironmentVariable("MEDIA_STORE");
            if (!connected || String.IsNullOrEmpty(store) || !Directory.Exists(store))
            {
                throw new System.Runtime.Remoting.RemotingTimeoutException("No media store reached on " + host);
            }
            newSession = true;
            return new AppServerConnection(store);
        }
    }

    class AppServerConnection : IAppServer
    {
        string store;

        public AppServerConnection(string store) { this.store = store; }

        public object CreateMediaMgr(string appName)
        {
            return store == null ? null : new MediaMgr.MediaMgr(store);
        }

        public void CloseConnection() { store = null; }
    }
}

namespace GrassValley.Mseries.MediaMgr
{
    public interface IMediaMgr6
    {
        bool AssetExists(string queryUri);
        void DeleteAsset(string queryUri);
    }

    class MediaMgr : IMediaMgr6
    {
        const string uriPrefix = "edl/cmf//";
        readonly string store;

        public MediaMgr(string store) { this.store = store; }

        /// <summary>
        /// The part after the host names the asset, its volume before the colon.
        /// </summary>
        string AssetPath(string queryUri)
        {
            string asset = queryUri.Substring(queryUri.IndexOf('/', uriPrefix.Length) + 1);
            return Path.Combine(store, asset.Replace(':', Path.DirectorySeparatorChar));
        }

        public bool AssetExists(string queryUri)
        {
            string path = AssetPath(queryUri);
            return File.Exists(path) || Directory.Exists(path);
        }

        public void DeleteAsset(string queryUri)
        {
            string path = AssetPath(queryUri);
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            else
                File.Delete(path);
        }
    }
}

namespace GrassValley.Mseries.MetadataSrv
{
    public static class LogAccess
    {
        public static void LogMsg(string format, params object[] args)
        {
            Console.Error.WriteLine(format, args);
        }
    }
}
