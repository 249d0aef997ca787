/*
 * Helpers shared by the tests. TraceCapture gathers trace output while it is alive. TestSupport
 * makes temp directories, encrypts connection strings in the form the settings parse, builds Jobs
 * and JobStatus rows with fixed values, and polls for conditions that become true on other
 * threads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// The service's parts share statics (settings, performance publisher, cluster state), so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Maestro.Service.Tests
{
    /// <summary>
    /// Collects what the service traces while it is alive, at the level given.
    /// </summary>
    internal sealed class TraceCapture : IDisposable
    {
        private readonly StringWriter _writer = new StringWriter();
        private readonly TextWriterTraceListener _listener;
        private readonly TraceLevel _previousLevel;

        public TraceCapture(TraceLevel level)
        {
            _listener = new TextWriterTraceListener(_writer);
            Trace.Listeners.Add(_listener);
            // The service's switch level is saved and replaced so messages at the chosen level are
            // traced. Dispose restores it, so a capture must be disposed or later tests inherit
            // the level.
            _previousLevel = MaestroService.TraceLevelSwitch.Level;
            MaestroService.TraceLevelSwitch.Level = level;
        }

        public string Text
        {
            // Flushing first makes sure buffered output has reached the string writer before it is
            // read.
            get { _listener.Flush(); return _writer.ToString(); }
        }

        public void Dispose()
        {
            MaestroService.TraceLevelSwitch.Level = _previousLevel;
            Trace.Listeners.Remove(_listener);
        }
    }

    internal static class TestSupport
    {
        public static string NewTempDirectory()
        {
            // A GUID without hyphens names each new directory, so callers never share one.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// What a settings tool stores: the connection string under the stand-in's AES key.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            // Encrypts with AES under a fixed key and IV and Base64-encodes the result. The
            // settings tests show MaestroSettings decrypting strings built this way.
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(Encoding.ASCII.GetBytes("0123456789ABCDEF"), new byte[16]))
            {
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public static NetworkDataSet.JobStatusRow AddJobStatus(NetworkDataSet nds, string jobGuid, string status, long ticks)
        {
            // Every column is filled except the guid, status and ticks the caller picks, so merge
            // results turn only on those values.
            NetworkDataSet.JobStatusRow row = nds.JobStatus.NewJobStatusRow();
            row.JobGuid = jobGuid;
            row.Size = 100;
            row.PagesTotal = 4;
            row.PagesPrinted = 1;
            row.Status = status;
            row.StatusFlags = 16;
            row.Errors = 0;
            row.Warnings = 0;
            row.Finalized = false;
            row.LastUpdatedTicks = ticks;
            nds.JobStatus.AddJobStatusRow(row);
            return row;
        }

        public static void AddJob(NetworkDataSet nds, string jobGuid, string documentName, long ticks)
        {
            // Fills each column with a fixed value; only the guid, document name and ticks vary
            // between calls.
            NetworkDataSet.JobsRow row = nds.Jobs.NewJobsRow();
            row.JobGuid = jobGuid;
            row.ComputerName = "PEER";
            row.ComputerGuid = "{peer}";
            row.PrinterName = "printer";
            row.PrinterGuid = "{printer}";
            row.SpoolerID = 7;
            row.DocumentName = documentName;
            row.MachineName = "PEER";
            row.UserName = "user";
            row.SubmittedTime = new DateTime(2026, 1, 2, 3, 4, 5);
            row.SchedulePriority = 1;
            row.ScheduleStartTime = 0;
            row.ScheduleUntilTime = 0;
            row.DataType = "RAW";
            row.NotifyUser = "user";
            row.PrintProcessor = "winprint";
            row.LastUpdatedTicks = ticks;
            nds.Jobs.AddJobsRow(row);
        }

        /// <summary>
        /// Polls until the condition holds or five seconds pass.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            // Up to 100 checks 50 ms apart make the five seconds. The condition is evaluated once
            // more after the loop, so the result reflects its final state.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }
    }
}
