/*
 * Keeps an in-memory cache of one printer's print jobs in a NetworkDataSet, with a Jobs row and a
 * JobStatus row per job linked by a generated job GUID. Spooler job numbers reach the cache
 * through AddJob and the Update and Set methods, which look rows up by SpoolerID. FinalizeJob and
 * FinalizeJobsOnPrinter move rows out of the cache into a caller-supplied data set.
 * GetPrintJobsUpdates copies rows into another data set. Each instance serializes changes to its
 * tables with its own lock object, while the mutating methods also hold the reader side of one
 * static ReaderWriterLock shared by every instance. Dispose releases the wrapped COM printer and
 * queue objects.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using System.Threading;

namespace Maestro.Service
{
    //*********************************************************************	
    // class CachedPrinter
    //*********************************************************************
    internal sealed class CachedPrinter : IDisposable
    {
        /// <summary>
        /// Milliseconds; ReaderWriterLock.AcquireReaderLock throws ApplicationException when this
        /// wait runs out, before any table is touched.
        /// </summary>
        private const int STANDARD_READER_LOCK_TIMEOUT = 5000;
        private const int STANDARD_WRITER_LOCK_TIMEOUT = 5000;
        /// <summary>
        /// Makes a second Dispose call, or the finalizer after Dispose, do nothing.
        /// </summary>
        private bool _alreadyDisposed = false;
        private DriverAutomationLibrary.Printer _printer;
        private DriverAutomationLibrary.PrintQueue _printQueue;
        private string _printerGuid;
        /// <summary>
        /// Created per instance in the constructor and disposed in Dispose(true); its Jobs and
        /// JobStatus tables are the job cache.
        /// </summary>
        private NetworkDataSet _cachedDataSet;
        private bool _supportedPrinter = true;
        /// <summary>
        /// Instance lock that every reader and writer of the job rows in this class takes, except
        /// GetPrintJobsUpdates.
        /// </summary>
        private object _jobsSyncObject = new object();
        /// <summary>
        /// Starts at DateTime.MinValue and is only stored and returned through DeletedTimestamp
        /// here.
        /// </summary>
        private DateTime _deletedTimestamp = DateTime.MinValue;
        /// <summary>
        /// Static, so one lock spans all CachedPrinter instances; the methods here take only its
        /// reader side. Many printers can therefore change their caches at once, while any holder
        /// of the writer side through DataRetrievalLock keeps all of them out.
        /// </summary>
        static private ReaderWriterLock _dataRetrievalLock = new ReaderWriterLock();

        /// <summary>
        /// The printer and queue passed in become owned by this instance, because Dispose calls
        /// FinalReleaseComObject on both.
        /// </summary>
        public CachedPrinter(DriverAutomationLibrary.Printer printer,
                      DriverAutomationLibrary.PrintQueue printQueue,
                      string printerGuid)
        {
            _printer = printer;
            _printQueue = printQueue;
            _printerGuid = printerGuid;
            _cachedDataSet = new NetworkDataSet();
        }

        //*********************************************************************	
        // IDisposable Members
        //*********************************************************************
        public void Dispose()
        {
            // Runs the full cleanup and then stops the finalizer from running it a second time.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~CachedPrinter()
        {
            // Finalizer path: passes false, so only the disposed flag is set and the data set and
            // COM objects are left alone.
            Dispose(false);
        }

        /// <summary>
        /// With disposing true it disposes the cache and fully releases both COM wrappers, after
        /// which DAL_PrintQueue and DAL_Printer return null. With false it releases nothing,
        /// because those objects may already have been finalized.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_alreadyDisposed)
            {
                if (disposing)
                {
                    _cachedDataSet.Dispose();
                    Marshal.FinalReleaseComObject(_printQueue);
                    _printQueue = null;
                    Marshal.FinalReleaseComObject(_printer);
                    _printer = null;
                }
                _alreadyDisposed = true;
            }
        }

        /// <summary>
        /// The same static lock for every instance; a caller that takes its writer side blocks
        /// every mutating method of every CachedPrinter until it releases it.
        /// </summary>
        public static ReaderWriterLock DataRetrievalLock
        {
            get { return _dataRetrievalLock; }
        }

        /// <summary>
        /// Defaults to true and is only stored and returned here.
        /// </summary>
        public bool SupportedPrinter
        {
            get { return _supportedPrinter; }
            set { _supportedPrinter = value; }
        }

        public DriverAutomationLibrary.Printer DAL_Printer
        {
            get { return _printer; }
        }

        public DriverAutomationLibrary.PrintQueue DAL_PrintQueue
        {
            get { return _printQueue; }
        }

        public string PrinterGuid
        {
            get { return _printerGuid; }
        }

        public NetworkDataSet CachedDataSet
        {
            get { return _cachedDataSet; }
        }

        /// <summary>
        /// Builds both rows before taking any lock, then adds and accepts them together under both
        /// locks. Every failure is traced and swallowed, so a caller cannot tell from the call
        /// whether the job was cached.
        /// </summary>
        public void AddJob(DriverAutomationLibrary.PrintJob argJob, string computerName, string computerGuid)
        {
            try
            {
                // Unique job id stays with the job, because the 
                // queued job number becomes invalid after the job is removed.

                string newJobGuid = Guid.NewGuid().ToString("B");

                // Row creation only reads the print job and fills detached rows, so it needs no
                // lock; the rows join the tables in the AddJobsRow and AddJobStatusRow calls
                // below.
                NetworkDataSet.JobsRow newJobRow = CreateJobRow(argJob, computerName, computerGuid, newJobGuid);
                NetworkDataSet.JobStatusRow newJobStatusRow = CreateJobStatusRow(argJob, newJobGuid);

                // A lock timeout here throws before the inner try, so the finally does not release
                // a lock that was never taken; the outer catch traces it.
                _dataRetrievalLock.AcquireReaderLock(STANDARD_READER_LOCK_TIMEOUT);
                try
                {
                    lock (_jobsSyncObject)
                    {
                        try
                        {
                            // One tick value taken under the lock replaces the separate values
                            // CreateJobRow and CreateJobStatusRow stored, so both rows of the job
                            // carry the same LastUpdatedTicks.
                            long currentTimeTicks = Maestro.Library.TimestampProvider.GetCurrentTimeTicks();
                            newJobRow.LastUpdatedTicks = currentTimeTicks;
                            newJobStatusRow.LastUpdatedTicks = currentTimeTicks;
                            _cachedDataSet.Jobs.AddJobsRow(newJobRow);
                            _cachedDataSet.JobStatus.AddJobStatusRow(newJobStatusRow);
                            // Accepting makes the new rows Unchanged, so a later RejectChanges in
                            // this catch cannot undo them.
                            _cachedDataSet.Jobs.AcceptChanges();
                            _cachedDataSet.JobStatus.AcceptChanges();
                        }
                        catch (Exception ex)
                        {
                            if (MaestroService.TraceLevelSwitch.TraceError)
                            {
                                System.Diagnostics.Trace.TraceError("CachedPrinter.AddJob  Rejecting changes due to error.  Exception Message: {0}\n", ex.Message);
                            }
                            // If the status row fails to add after the job row went in, rejecting
                            // rolls back the still-pending job row, so the tables do not keep half
                            // a job.
                            _cachedDataSet.Jobs.RejectChanges();
                            _cachedDataSet.JobStatus.RejectChanges();
                        }
                    } // lock 
                }
                finally
                {
                    _dataRetrievalLock.ReleaseReaderLock();
                }
            }
            catch (Exception ex)
            {
                // Catches a reader lock timeout and anything thrown while building the rows; none
                // of these reach the caller.
                if (MaestroService.TraceLevelSwitch.TraceError)
                {
                    System.Diagnostics.Trace.TraceError("CachedPrinter.AddJob   Exception Message: {0}\n", ex.Message);
                }
            }
        }

        //*********************************************
        // SelectJobsRow
        //*********************************************
        private NetworkDataSet.JobsRow SelectJobsRow(int jobID)
        {
            // Returns the single Jobs row whose SpoolerID equals jobID, or null when the table is
            // empty or nothing matches. All callers hold _jobsSyncObject while calling it.
            NetworkDataSet.JobsRow foundJobsRow = null;
            if (_cachedDataSet.Jobs.Rows.Count > 0)
            {
                //jobID is the same as spoolerId 
                string filter = String.Format("SpoolerID = '{0}'", jobID);
                // For jobID 42 the filter is "SpoolerID = '42'"; the DataTable expression engine
                // converts the quoted literal to compare it with the column.
                DataRow[] foundRows = _cachedDataSet.Jobs.Select(filter);
                int nSelectedRows = foundRows.GetLength(0);

                if (foundRows != null && nSelectedRows > 0)
                {
                    // Duplicate spooler IDs are only traced; the first row returned by Select is
                    // used.
                    if (nSelectedRows != 1 &&
                        MaestroService.TraceLevelSwitch.TraceError)
                    {
                        System.Diagnostics.Trace.TraceError("CachedPrinter.SelectJobsRow.  nSelectedRows = {0}.  Should only be 1.  Check it out!!!\n", nSelectedRows);
                    }
                    foundJobsRow = foundRows[0] as NetworkDataSet.JobsRow;
                }
            }

            return foundJobsRow;
        }

        //*********************************************
        // UpdateJobsTable
        //*********************************************
        public void UpdateJobsTable(int jobID, string columnName, object columnValue)
        {
            // Sets one named column of the job's Jobs row and restamps it. A missing job is only
            // traced; an unknown column name or a value of the wrong type throws, is traced and
            // rethrown.
            _dataRetrievalLock.AcquireReaderLock(STANDARD_READER_LOCK_TIMEOUT);
            try
            {
                lock (_jobsSyncObject)
                {
                    try
                    {
                        NetworkDataSet.JobsRow jobRow = SelectJobsRow(jobID);
                        if (jobRow != null)
                        {
                            // The DataRow indexer looks the column up by name, so columnName must
                            // be a Jobs column.
                            jobRow[columnName] = columnValue;
                            jobRow.LastUpdatedTicks = Maestro.Library.TimestampProvider.GetCurrentTimeTicks();
                            // Accepting at once leaves no pending change in the table that
                            // AddJob's RejectChanges could later undo.
                            jobRow.AcceptChanges();
                        }
                        else
                        {
                            if (MaestroService.TraceLevelSwitch.TraceError)
                            {
                                System.Diagnostics.Trace.TraceError("CachedPrinter.UpdateJobsTable  Cannot find Job ID '{0}'\n", jobID);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (MaestroService.TraceLevelSwitch.TraceError)
                        {
                            System.Diagnostics.Trace.TraceError("CachedPrinter.UpdateJobsTable     JobID = {0}   Exception Message: {1}\n", jobID, ex.Message);
                        }
                        throw;
                    }
                } // lock
            }
            finally
            {
                _dataRetrievalLock.ReleaseReaderLock();
            }
        }

        //*********************************************
        // UpdateJobStatusTable
        //*********************************************
        public void UpdateJobStatusTable(int jobID, string columnName, object columnValue)
        {
            // Sets one named column on every JobStatus child row of the job through the
            // Jobs_JobStatus relation, with one shared tick. A job with no child rows is left as
            // it is without a trace; a missing job is traced.
            _dataRetrievalLock.AcquireReaderLock(STANDARD_READER_LOCK_TIMEOUT);
            try
            {
                lock (_jobsSyncObject)
                {
                    try
                    {
                        NetworkDataSet.JobsRow jobRow = SelectJobsRow(jobID);
                        if (jobRow != null)
                        {
                            // Status rows are reached through the relation from the job row, so a
                            // status row is updated only when its parent Jobs row is still cached.
                            DataRow[] jobStatusRows = jobRow.GetChildRows("Jobs_JobStatus");
                            int nFoundRows = jobStatusRows.GetLength(0);
                            if (nFoundRows >= 1)
                            {
                                long nowTicks = Maestro.Library.TimestampProvider.GetCurrentTimeTicks();
                                foreach (DataRow dr in jobStatusRows)
                                {
                                    NetworkDataSet.JobStatusRow jobStatusRow = (NetworkDataSet.JobStatusRow)dr;
                                    jobStatusRow[columnName] = columnValue;
                                    jobStatusRow.LastUpdatedTicks = nowTicks;
                                    jobStatusRow.AcceptChanges();
                                }
                            }
                        }
                        else
                        {
                            if (MaestroService.TraceLevelSwitch.TraceError)
                            {
                                System.Diagnostics.Trace.TraceError("CachedPrinter.UpdateJobStatusTable  Cannot find Job ID '{0}'\n", jobID);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (MaestroService.TraceLevelSwitch.TraceError)
                        {
                            System.Diagnostics.Trace.TraceError("CachedPrinter.UpdateJobStatusTable     JobID = {0}   Exception Message: {1}\n", jobID, ex.Message);
                        }
                        throw;
                    }
                } // lock (_jobsSyncObject)
            }
            finally
            {
                _dataRetrievalLock.ReleaseReaderLock();
            }
        }

        //*********************************************
        // UpdatePagesPrinted
        //*********************************************
        public void UpdatePagesPrinted(int jobID,
                                       int pagesPrinted,
                                       int warningCount)
        {
            // Same lookup as UpdateJobStatusTable, but writes the page and warning counts into
            // every status row of the job.
            _dataRetrievalLock.AcquireReaderLock(STANDARD_READER_LOCK_TIMEOUT);
            try
            {
                lock (_jobsSyncObject)
                {
                    try
                    {
                        NetworkDataSet.JobsRow jobRow = SelectJobsRow(jobID);
                        if (jobRow != null)
                        {
                            DataRow[] jobStatusRows = jobRow.GetChildRows("Jobs_JobStatus");
                            int nFoundRows = jobStatusRows.GetLength(0);
                            if (nFoundRows >= 1)
                            {
                                long nowTicks = Maestro.Library.TimestampProvider.GetCurrentTimeTicks();
                                foreach (DataRow dr in jobStatusRows)
                                {
                                    NetworkDataSet.JobStatusRow jobStatusRow = (NetworkDataSet.JobStatusRow)dr;
                                    // The spooler's signed page count is cast to the column's
                                    // unsigned type.
                                    jobStatusRow.PagesPrinted = (uint)pagesPrinted;
                                    jobStatusRow.Warnings = warningCount;
                                    jobStatusRow.LastUpdatedTicks = nowTicks;
                                    jobStatusRow.AcceptChanges();
                                }
                            }
                        }
                        else
                        {
                            if (MaestroService.TraceLevelSwitch.TraceError)
                            {
                                System.Diagnostics.Trace.TraceError("CachedPrinter.UpdatePagesPrinted  Cannot find Job ID '{0}'\n", jobID);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (MaestroService.TraceLevelSwitch.TraceError)
                        {
                            System.Diagnostics.Trace.TraceError("CachedPrinter.UpdatePagesPrinted     JobID = {0}   Exception Message: {1}\n", jobID, ex.Message);
                        }
                        throw;
                    }
                } // lock (_jobsSyncObject)
            }
            finally
            {
                _dataRetrievalLock.ReleaseReaderLock();
            }
        }

        //*********************************************
        // UpdateJobSchedule
        //*********************************************
        public void UpdateJobSchedule(int jobID, DriverAutomationLibrary.PrintJobSchedule argJobSchedule)
        {
            // Copies priority, start time and until time from the spooler schedule object onto the
            // job's Jobs row; a missing job is only traced.
            _dataRetrievalLock.AcquireReaderLock(STANDARD_READER_LOCK_TIMEOUT);
            try
            {
                lock (_jobsSyncObject)
                {
                    try
                    {
                        NetworkDataSet.JobsRow jobRow = SelectJobsRow(jobID);
                        if (jobRow != null)
                        {
                            jobRow.SchedulePriority = argJobSchedule.Priority;
                            jobRow.ScheduleStartTime = argJobSchedule.StartTime;
                            jobRow.ScheduleUntilTime = argJobSchedule.UntilTime;
                            jobRow.LastUpdatedTicks = Maestro.Library.TimestampProvider.GetCurrentTimeTicks();
                            jobRow.AcceptChanges();
                        }
                        else
                        {
                            if (MaestroService.TraceLevelSwitch.TraceError)
                            {
                                System.Diagnostics.Trace.TraceError("CachedPrinter.UpdateJobSchedule  Cannot find Job ID '{0}'\n", jobID);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (MaestroService.TraceLevelSwitch.TraceError)
                        {
                            System.Diagnostics.Trace.TraceError("CachedPrinter.UpdateJobSchedule     JobID = {0}   Exception Message: {1}\n", jobID, ex.Message);
                        }
                        throw;
                    }
                } // lock (_jobsSyncObject)
            }
            finally
            {
                _dataRetrievalLock.ReleaseReaderLock();
            }
        }

        //*********************************************
        // GetJobGuid
        //*********************************************
        public string GetJobGuid(int jobID)
        {
            // Returns the cached GUID for a spooler job ID, or an empty string when the job is not
            // cached. Only the instance lock is taken here, so a holder of the writer side of
            // DataRetrievalLock does not hold this call off.
            string jobGuid = "";
            lock (_jobsSyncObject)
            {
                try
                {
                    NetworkDataSet.JobsRow jobRow = SelectJobsRow(jobID);
                    if (jobRow != null)
                    {
                        jobGuid = jobRow.JobGuid;
                    }
                    else
                    {
                        if (MaestroService.TraceLevelSwitch.TraceError)
                        {
                            System.Diagnostics.Trace.TraceError("CachedPrinter.GetJobGuid  Cannot find Job ID '{0}'\n", jobID);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (MaestroService.TraceLevelSwitch.TraceError)
                    {
                        System.Diagnostics.Trace.TraceError("CachedPrinter.GetJobGuid     JobID = {0}   Exception Message: {1}\n", jobID, ex.Message);
                    }
                    throw;
                }
            } // lock (_jobsSyncObject)

            return jobGuid;
        }

        //*********************************************
        // UpdatePrinterName
        //*********************************************
        public void UpdatePrinterName(string newPrinterName)
        {
            // Writes the new name into every cached Jobs row and gives them all the same tick; an
            // empty table leaves nothing to change.
            _dataRetrievalLock.AcquireReaderLock(STANDARD_READER_LOCK_TIMEOUT);
            try
            {
                lock (_jobsSyncObject)
                {
                    try
                    {
                        // Select with no filter returns all rows as an array, so the rows are
                        // changed while looping over a snapshot rather than over the live Rows
                        // collection.
                        DataRow[] jobRows = _cachedDataSet.Jobs.Select();
                        if (jobRows != null)
                        {
                            long nowTicks = Maestro.Library.TimestampProvider.GetCurrentTimeTicks();
                            foreach (DataRow dr in jobRows)
                            {
                                NetworkDataSet.JobsRow jobRow = (NetworkDataSet.JobsRow)dr;
                                jobRow.PrinterName = newPrinterName;
                                jobRow.LastUpdatedTicks = nowTicks;
                                jobRow.AcceptChanges();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (MaestroService.TraceLevelSwitch.TraceError)
                        {
                            System.Diagnostics.Trace.TraceError("CachedPrinter.UpdatePrinterName     Exception Message: {0}\n", ex.Message);
                        }
                        throw;
                    }
                } // lock (_jobsSyncObject)
            }
            finally
            {
                _dataRetrievalLock.ReleaseReaderLock();
            }
        }

        //*********************************************
        // GetPrintJobsUpdates
        //*********************************************
        public void GetPrintJobsUpdates(NetworkDataSet nds, long sinceTimeTicks)
        {
            // Appends copies of cached rows to nds as newly added rows and takes neither lock
            // itself. Both tables are copied whole or through the same tick filter.
            DataRow[] selectedJobsRows;
            DataRow[] selectedJobStatusRows;
            string filterExpression;

            // A positive tick uses the filter from NetworkDataSet.LastUpdatedTicksFilter; zero or
            // a negative value copies every row.
            if (sinceTimeTicks > 0L)
            {
                filterExpression = NetworkDataSet.LastUpdatedTicksFilter(sinceTimeTicks);
                selectedJobsRows = _cachedDataSet.Jobs.Select(filterExpression);
                selectedJobStatusRows = _cachedDataSet.JobStatus.Select(filterExpression);
            }
            else
            {
                selectedJobsRows = _cachedDataSet.Jobs.Select();
                selectedJobStatusRows = _cachedDataSet.JobStatus.Select();
            }

            if (selectedJobsRows != null)
            {
                foreach (DataRow dr in selectedJobsRows)
                {
                    NetworkDataSet.JobsRow jobsRow = nds.Jobs.NewJobsRow();
                    // The value array is copied column by column in order, so this relies on nds
                    // and the cache sharing one schema.
                    jobsRow.ItemArray = dr.ItemArray;
                    nds.Jobs.Rows.Add(jobsRow);
                }
            }

            if (selectedJobStatusRows != null)
            {
                foreach (DataRow dr in selectedJobStatusRows)
                {
                    NetworkDataSet.JobStatusRow jobStatusRow = nds.JobStatus.NewJobStatusRow();
                    jobStatusRow.ItemArray = dr.ItemArray;
                    nds.JobStatus.Rows.Add(jobStatusRow);
                }
            }
        }

        //*********************************************
        // FinalizeJob
        //*********************************************
        public void FinalizeJob(string printerName, int jobID, NetworkDataSet finalizedJobsDataSet)
        {
            // Moves one job out of the cache: the status row and then the job row are marked,
            // upserted into finalizedJobsDataSet and deleted here. An unknown job ID does nothing.
            _dataRetrievalLock.AcquireReaderLock(STANDARD_READER_LOCK_TIMEOUT);
            try
            {
                lock (_jobsSyncObject)
                {
                    try
                    {
                        NetworkDataSet.JobsRow jobRow = SelectJobsRow(jobID);
                        if (jobRow != null)
                        {
                            long nowTicks = Maestro.Library.TimestampProvider.GetCurrentTimeTicks();
                            // Looks the status row up by the job's GUID while the job row still
                            // exists; after jobRow.Delete its values could no longer be read.
                            NetworkDataSet.JobStatusRow jobStatusRow = _cachedDataSet.JobStatus.FindByJobGuid(jobRow.JobGuid);
                            if (jobStatusRow != null)
                            {
                                jobStatusRow.Finalized = true;
                                jobStatusRow.LastUpdatedTicks = nowTicks;

                                // Copies the values before Delete, since a deleted row's current
                                // values cannot be read. Upsert replaces the row with the same key
                                // if finalizedJobsDataSet already has one, or adds it.
                                finalizedJobsDataSet.JobStatus.LoadDataRow(jobStatusRow.ItemArray, LoadOption.Upsert);
                                // Delete followed by AcceptChanges removes the row from the table
                                // for good instead of leaving it marked Deleted.
                                jobStatusRow.Delete();
                                jobStatusRow.AcceptChanges();

                                PerformancePublisher pp = PerformancePublisher.Instance;
                                PerformanceMsg perfMsg = new PerformanceMsg();
                                perfMsg.JobsFinalizedTotal = 1;
                                // Counted after the delete, so for a cache holding 3 status rows
                                // this reports 2 active jobs.
                                perfMsg.ActiveJobs = _cachedDataSet.JobStatus.Count;
                                perfMsg.JobsFinalizedNotPurged = finalizedJobsDataSet.JobStatus.Count;
                                pp.PostResult(perfMsg);
                            }

                            // When no status row exists the job row is still restamped, moved and
                            // deleted, but no performance message is posted.
                            jobRow.LastUpdatedTicks = nowTicks;

                            finalizedJobsDataSet.Jobs.LoadDataRow(jobRow.ItemArray, LoadOption.Upsert);
                            jobRow.Delete();
                            jobRow.AcceptChanges();
                        }
                    }
                    catch (Exception ex)
                    {
                        if (MaestroService.TraceLevelSwitch.TraceError)
                        {
                            System.Diagnostics.Trace.TraceError("CachedPrinter.FinalizeJob   Printer: {0}   Job ID: {1}   Exception Message: {2}\n", printerName, jobID, ex.Message);
                        }
                        throw;
                    }
                } // lock (_jobsSyncObject)
            }
            finally
            {
                _dataRetrievalLock.ReleaseReaderLock();
            }
        }

        //*********************************************
        // FinalizeJobsOnPrinter
        //*********************************************
        // DataSet returned contains a copy of the jobs and the jobStatus
        // and the job and status here are removed from the "in work interim" dataset.
        public void FinalizeJobsOnPrinter(string printerName, NetworkDataSet finalizedJobsDataSet)
        {
            // Every job row and status row is stamped with the same tick taken once under the
            // lock.
            _dataRetrievalLock.AcquireReaderLock(STANDARD_READER_LOCK_TIMEOUT);
            try
            {
                lock (_jobsSyncObject)
                {
                    long nowTimeTicks = Maestro.Library.TimestampProvider.GetCurrentTimeTicks();

                    try
                    {
                        // Add the jobs to the service data set
                        foreach (NetworkDataSet.JobsRow jobRow in _cachedDataSet.Jobs.Rows)
                        {
                            // The tick is set before copying, so the copy in finalizedJobsDataSet
                            // carries the new value.
                            jobRow.LastUpdatedTicks = nowTimeTicks;
                            finalizedJobsDataSet.Jobs.LoadDataRow(jobRow.ItemArray, LoadOption.Upsert);
                        }

                        PerformanceMsg perfMsg = new PerformanceMsg();
                        perfMsg.JobsFinalizedTotal = 0;

                        foreach (NetworkDataSet.JobStatusRow jobStatusRow in _cachedDataSet.JobStatus.Rows)
                        {
                            uint filterFlags = 75u;
                            // A status row whose flags share no bit with this fixed mask is
                            // recorded as deleted and "Cancelled"; any other row keeps its flags
                            // and text. The mask value is used as it stands.
                            if ((jobStatusRow.StatusFlags & filterFlags) == 0)
                            {
                                jobStatusRow.StatusFlags = (uint)DriverAutomationLibrary.JobStatusValues.Deleted;
                                jobStatusRow.Status = "Cancelled";
                            }
                            jobStatusRow.Finalized = true;
                            jobStatusRow.LastUpdatedTicks = nowTimeTicks;
                            // Upsert means a job that FinalizeJob already moved with the same key
                            // is overwritten rather than duplicated.
                            finalizedJobsDataSet.JobStatus.LoadDataRow(jobStatusRow.ItemArray, LoadOption.Upsert);

                            // Counts status rows, not job rows, so a cache with 4 status rows
                            // reports 4 finalized jobs.
                            perfMsg.JobsFinalizedTotal += 1;
                        }

                        // The rows are cleared only after every copy succeeded; if a copy throws,
                        // rows already upserted stay in finalizedJobsDataSet and the cache keeps
                        // them all.
                        _cachedDataSet.Jobs.Clear();
                        _cachedDataSet.JobStatus.Clear();

                        // Read after Clear, so this is always 0 here.
                        perfMsg.ActiveJobs = _cachedDataSet.JobStatus.Count;
                        perfMsg.JobsFinalizedNotPurged = finalizedJobsDataSet.JobStatus.Count;
                        PerformancePublisher pp = PerformancePublisher.Instance;
                        pp.PostResult(perfMsg);
                    }
                    catch (Exception ex)
                    {
                        if (MaestroService.TraceLevelSwitch.TraceError)
                        {
                            System.Diagnostics.Trace.TraceError("CachedPrinter.FinalizeJobsOnPrinter     Printer = {0}   Exception Message: {1}\n", printerName, ex.Message);
                        }
                        throw;
                    }
                } // lock (_jobsSyncObject)
            }
            finally
            {
                _dataRetrievalLock.ReleaseReaderLock();
            }
        }

        //*********************************************
        // SetJobStatus
        //*********************************************
        public void SetJobStatus(int jobID, uint statusFlags, string statusText, int errors, int warnings)
        {
            // Replaces the status flags, text, error count and warning count of the job's status
            // row, found by the job's GUID. A missing job or missing status row leaves everything
            // unchanged and traces nothing.
            _dataRetrievalLock.AcquireReaderLock(STANDARD_READER_LOCK_TIMEOUT);
            try
            {
                lock (_jobsSyncObject)
                {
                    try
                    {
                        NetworkDataSet.JobsRow jobRow = SelectJobsRow(jobID);
                        if (jobRow != null)
                        {
                            NetworkDataSet.JobStatusRow jobStatusRow = _cachedDataSet.JobStatus.FindByJobGuid(jobRow.JobGuid);
                            if (jobStatusRow != null)
                            {
                                jobStatusRow.StatusFlags = statusFlags;
                                jobStatusRow.Status = statusText;
                                jobStatusRow.Errors = errors;
                                jobStatusRow.Warnings = warnings;
                                jobStatusRow.LastUpdatedTicks = Maestro.Library.TimestampProvider.GetCurrentTimeTicks();
                                jobStatusRow.AcceptChanges();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (MaestroService.TraceLevelSwitch.TraceError)
                        {
                            System.Diagnostics.Trace.TraceError("CachedPrinter.SetJobStatus     JobID = {0}   Exception Message: {1}\n", jobID, ex.Message);
                        }
                        throw;
                    }
                } // lock (_jobsSyncObject)
            }
            finally
            {
                _dataRetrievalLock.ReleaseReaderLock();
            }
        }

        //*********************************************************************	
        // PRIVATE FUNCTIONS
        //*********************************************************************	


        //*********************************************
        // CreateJobRow
        //*********************************************
        private NetworkDataSet.JobsRow CreateJobRow(DriverAutomationLibrary.PrintJob printJob, string computerName, string computerGuid, string jobGuid)
        {
            // Returns a detached row with the Jobs schema; it only enters the table when AddJob
            // calls AddJobsRow.
            NetworkDataSet.JobsRow jobsRow = _cachedDataSet.Jobs.NewJobsRow();

            jobsRow.JobGuid = jobGuid;
            jobsRow.ComputerName = computerName;
            jobsRow.ComputerGuid = computerGuid;
            // Only the printer part of the spooler's printer name is stored, after
            // PrinterUtility.StripComputerName.
            jobsRow.PrinterName = PrinterUtility.StripComputerName(printJob.PrinterName);
            jobsRow.PrinterGuid = _printerGuid;
            // The spooler job number is what SelectJobsRow later matches against jobID.
            jobsRow.SpoolerID = printJob.JobId;
            jobsRow.DocumentName = printJob.Name;
            jobsRow.MachineName = printJob.MachineName;
            jobsRow.UserName = printJob.UserName;
            jobsRow.SubmittedTime = printJob.SubmittedTime;
            jobsRow.SchedulePriority = printJob.Schedule.Priority;
            jobsRow.ScheduleStartTime = printJob.Schedule.StartTime;
            jobsRow.ScheduleUntilTime = printJob.Schedule.UntilTime;
            jobsRow.DataType = printJob.DataType;
            jobsRow.NotifyUser = printJob.NotifyUser;
            jobsRow.PrintProcessor = printJob.PrintProcessor;
            // Provisional stamp; AddJob overwrites it under the lock before the row is added.
            jobsRow.LastUpdatedTicks = Maestro.Library.TimestampProvider.GetCurrentTimeTicks();

            return jobsRow;
        }


        //*********************************************
        // CreateJobStatusRow
        //*********************************************
        private NetworkDataSet.JobStatusRow CreateJobStatusRow(DriverAutomationLibrary.PrintJob printJob, string jobGuid)
        {
            // Returns a detached JobStatus row keyed by the same GUID as the job row, starting
            // with zero errors and warnings and not finalized.
            NetworkDataSet.JobStatusRow jobStatusRow = _cachedDataSet.JobStatus.NewJobStatusRow();

            jobStatusRow.JobGuid = jobGuid;
            jobStatusRow.Size = (uint)printJob.Size;
            jobStatusRow.PagesTotal = (uint)printJob.TotalPages;
            jobStatusRow.PagesPrinted = (uint)printJob.PagesPrinted;
            jobStatusRow.Status = printJob.Status.Text;
            jobStatusRow.StatusFlags = (uint)printJob.Status.StatusFlags;
            jobStatusRow.Errors = 0;
            jobStatusRow.Warnings = 0;
            jobStatusRow.Finalized = false;
            jobStatusRow.LastUpdatedTicks = Maestro.Library.TimestampProvider.GetCurrentTimeTicks();

            // Posts one active job as soon as the row is built, before AddJob has put it into the
            // table.
            PerformancePublisher pp = PerformancePublisher.Instance;
            PerformanceMsg perfMsg = new PerformanceMsg();
            perfMsg.ActiveJobs = 1;
            pp.PostResult(perfMsg);

            return jobStatusRow;
        }

        /// <summary>
        /// Plain stored value with no logic of its own; it starts at DateTime.MinValue.
        /// </summary>
        public DateTime DeletedTimestamp
        {
            get
            {
                return _deletedTimestamp;
            }
            set
            {
                _deletedTimestamp = value;
            }
        }


    }
}
