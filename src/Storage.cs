using System;
using IO = System.IO;

namespace Maestro
{
    /// <summary>
    /// Where the service keeps its data files and its registry settings.
    /// </summary>
    public static class Storage
    {
        public static class Directory
        {
            public static readonly string ApplicationData = IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrintJobMonitor");
        }

        /// <summary>
        /// Both files lie under Directory.ApplicationData, which ClusterHelper relies on when it
        /// moves them onto cluster storage.
        /// </summary>
        public static class File
        {
            public static readonly string PeerCachePath = IO.Path.Combine(Directory.ApplicationData, "Peers", "PeerCache.txt");
            public static readonly string UniversalDataPath = IO.Path.Combine(Directory.ApplicationData, "UniversalData.xml");
        }

        public static class Registry
        {
            public const string RootName = @"SOFTWARE\PrintJobMonitor";
        }

        public static readonly string LocalConnectionString =
            "local:Data Source='" + IO.Path.Combine(Directory.ApplicationData, "LocalData.sdf") + "'";
    }
}
