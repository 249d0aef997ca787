// Plain stand-in for the printer driver automation library (a COM library on Windows). These are
// ordinary objects, not COM objects, so Marshal.FinalReleaseComObject rejects them.
using System;

namespace DriverAutomationLibrary
{
    public class Printer
    {
    }

    public class PrintQueue
    {
    }

    public class PrintJobSchedule
    {
        public int Priority { get; set; }
        /// <summary>Minutes after midnight.</summary>
        public int StartTime { get; set; }
        /// <summary>Minutes after midnight.</summary>
        public int UntilTime { get; set; }
    }

    public class PrintJobStatus
    {
        public string Text { get; set; }
        public JobStatusValues StatusFlags { get; set; }
    }

    public class PrintJob
    {
        public PrintJob()
        {
            Schedule = new PrintJobSchedule();
            Status = new PrintJobStatus();
        }

        public int JobId { get; set; }
        public string PrinterName { get; set; }
        public string Name { get; set; }
        public string MachineName { get; set; }
        public string UserName { get; set; }
        public DateTime SubmittedTime { get; set; }
        public PrintJobSchedule Schedule { get; set; }
        public string DataType { get; set; }
        public string NotifyUser { get; set; }
        public string PrintProcessor { get; set; }
        public int Size { get; set; }
        public int TotalPages { get; set; }
        public int PagesPrinted { get; set; }
        public PrintJobStatus Status { get; set; }
    }

    /// <summary>
    /// The Windows print job status bits.
    /// </summary>
    [Flags]
    public enum JobStatusValues
    {
        Paused = 0x1,
        Error = 0x2,
        Deleting = 0x4,
        Spooling = 0x8,
        Printing = 0x10,
        Offline = 0x20,
        PaperOut = 0x40,
        Printed = 0x80,
        Deleted = 0x100,
        BlockedDevQ = 0x200,
        UserIntervention = 0x400,
        Restart = 0x800,
        Complete = 0x1000,
        Retained = 0x2000
    }
}
