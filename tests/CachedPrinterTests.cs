/*
 * Exercises a CachedPrinter that keeps its jobs in its own NetworkDataSet. Each test seeds it
 * through AddJob, changes jobs through its update and finalize methods, then reads the results
 * back into a fresh NetworkDataSet. xUnit builds a new class instance, and so a new cache, for
 * each test, so job ids 1 to 4 never collide across tests. Assertions map each spooler job id to
 * the guid the cache gave it through GetJobGuid.
 */
using System;
using DriverAutomationLibrary;
using Maestro.Library;
using Xunit;

namespace Maestro.Service.Tests
{
    public class CachedPrinterTests
    {
        private readonly CachedPrinter _printer = new CachedPrinter(new Printer(), new PrintQueue(), "{printer}");

        /// <summary>
        /// Builds a job whose status text and flags both come from the given value, so a test can
        /// later compare StatusFlags as a number. The job is added under machine PC1.
        /// </summary>
        private void AddJob(int jobId, JobStatusValues status)
        {
            PrintJob job = new PrintJob
            {
                JobId = jobId, PrinterName = @"\\SERVER\printer", Name = "doc" + jobId, MachineName = "PC1",
                UserName = "user", SubmittedTime = DateTime.UtcNow, DataType = "RAW", NotifyUser = "user",
                PrintProcessor = "winprint", Size = 1000, TotalPages = 5, PagesPrinted = 0
            };
            job.Status.Text = status.ToString();
            job.Status.StatusFlags = status;
            _printer.AddJob(job, "PC1", "{computer}");
        }

        [Fact]
        public void UpdatesSinceATimeHoldOnlyWhatChangedAfterIt()
        {
            // All four jobs are added before the cut-off timestamp is taken, so creating them does
            // not count as an update after it.
            for (int jobId = 1; jobId <= 4; jobId++)
            {
                AddJob(jobId, JobStatusValues.Spooling);
            }
            long since = TimestampProvider.GetCurrentTimeTicks();

            // Each call touches a different job or part. Job 1 gets a status, a schedule and a
            // renamed document, job 2 only pages, job 3 only errors, and job 4 nothing.
            _printer.SetJobStatus(1, (uint)JobStatusValues.Printing, "Printing", 0, 1);
            _printer.UpdatePagesPrinted(2, 3, 2);
            _printer.UpdateJobStatusTable(3, "Errors", 4);
            _printer.UpdateJobSchedule(1, new PrintJobSchedule { Priority = 9, StartTime = 60, UntilTime = 120 });
            _printer.UpdateJobsTable(1, "DocumentName", "renamed.doc");

            NetworkDataSet updates = new NetworkDataSet();
            _printer.GetPrintJobsUpdates(updates, since);

            // Only job 1 changed a Jobs column after the cut-off, so one Jobs row is expected.
            // Jobs 1, 2 and 3 each changed status data, giving three JobStatus rows, and job 4
            // appears in neither.
            NetworkDataSet.JobsRow job = (NetworkDataSet.JobsRow)updates.Jobs.Rows[0];
            Assert.Equal(1, updates.Jobs.Rows.Count);
            Assert.Equal(_printer.GetJobGuid(1), job.JobGuid);
            Assert.Equal(9, job.SchedulePriority);
            Assert.Equal("renamed.doc", job.DocumentName);
            Assert.Equal(3, updates.JobStatus.Count);
            Assert.Equal("Printing", updates.JobStatus.FindByJobGuid(_printer.GetJobGuid(1)).Status);
            Assert.Equal(3u, updates.JobStatus.FindByJobGuid(_printer.GetJobGuid(2)).PagesPrinted);
            Assert.Equal(4, updates.JobStatus.FindByJobGuid(_printer.GetJobGuid(3)).Errors);

            // A new cut-off isolates the rename. The expectation is that renaming the printer
            // marks every job's Jobs row as updated, so all four rows come back and the fourth
            // carries the new name.
            since = TimestampProvider.GetCurrentTimeTicks();
            Assert.Equal("printer", job.PrinterName);
            _printer.UpdatePrinterName("moved");
            NetworkDataSet renamed = new NetworkDataSet();
            _printer.GetPrintJobsUpdates(renamed, since);
            Assert.Equal(4, renamed.Jobs.Rows.Count);
            Assert.Equal("moved", ((NetworkDataSet.JobsRow)renamed.Jobs.Rows[3]).PrinterName);
        }

        [Fact]
        public void FinalizeJobMovesOneJobIntoTheFinalizedSet()
        {
            // Two jobs are added so the test can show that finalizing job 1 leaves job 2 cached,
            // with one JobStatus row left afterwards.
            AddJob(1, JobStatusValues.Printing);
            AddJob(2, JobStatusValues.Printing);
            string jobGuid = _printer.GetJobGuid(1);
            NetworkDataSet finalized = new NetworkDataSet();

            _printer.FinalizeJob("printer", 1, finalized);

            Assert.Equal(jobGuid, ((NetworkDataSet.JobsRow)finalized.Jobs.Rows[0]).JobGuid);
            Assert.True(finalized.JobStatus.FindByJobGuid(jobGuid).Finalized);
            // Once finalized, the id no longer maps to a guid, so GetJobGuid returns the empty
            // string just as it does for an unknown id.
            Assert.Equal("", _printer.GetJobGuid(1));
            Assert.Equal(1, _printer.CachedDataSet.JobStatus.Count);
        }

        [Fact]
        public void FinalizeJobsOnPrinterCancelsStatusesOutsideTheMaskAndEmptiesTheCache()
        {
            // One job is printing and one is in error. The printing job should come back as
            // Deleted with status text Cancelled, the error job should keep its flags, and both
            // should leave the cache.
            AddJob(1, JobStatusValues.Printing);
            AddJob(2, JobStatusValues.Error);
            string printingGuid = _printer.GetJobGuid(1);
            string errorGuid = _printer.GetJobGuid(2);
            NetworkDataSet finalized = new NetworkDataSet();

            _printer.FinalizeJobsOnPrinter("printer", finalized);

            NetworkDataSet.JobStatusRow cancelled = finalized.JobStatus.FindByJobGuid(printingGuid);
            Assert.Equal((uint)JobStatusValues.Deleted, cancelled.StatusFlags);
            Assert.Equal("Cancelled", cancelled.Status);
            NetworkDataSet.JobStatusRow kept = finalized.JobStatus.FindByJobGuid(errorGuid);
            Assert.Equal((uint)JobStatusValues.Error, kept.StatusFlags);
            Assert.True(kept.Finalized);
            Assert.Equal(2, finalized.Jobs.Rows.Count);
            Assert.Equal(0, _printer.CachedDataSet.JobStatus.Count);
            Assert.Equal(0, _printer.CachedDataSet.Jobs.Rows.Count);
        }

        [Fact]
        public void AnUnknownJobHasNoGuid()
        {
            AddJob(1, JobStatusValues.Printing);
            // An id that was never added yields the empty string rather than an exception.
            Assert.Equal("", _printer.GetJobGuid(99));
        }
    }
}
