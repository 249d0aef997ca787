using System;

namespace Maestro.Identity
{
    public static class Component
    {
        /// <summary>
        /// Full path of Maestro.Service.exe.
        /// </summary>
        public static readonly string ServicePath = typeof(Component).Assembly.Location;
    }
}

namespace Maestro
{
    public static class ComputerUtility
    {
        public static string NodeComputerName
        {
            get { return Environment.MachineName; }
        }
    }

    public static class PrinterUtility
    {
        /// <summary>
        /// \\server\printer gives printer; a name with no server part comes back as it is.
        /// </summary>
        public static string StripComputerName(string printerName)
        {
            if (printerName != null && printerName.StartsWith(@"\\"))
            {
                int separator = printerName.IndexOf('\\', 2);
                if (separator > 0)
                {
                    return printerName.Substring(separator + 1);
                }
            }
            return printerName;
        }
    }
}
