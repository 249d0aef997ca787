using System;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Maestro
{
    /// <summary>
    /// Typed data set that carries events, print jobs and job status between the parts of the
    /// service and to its peers. JobGuid keys Jobs and JobStatus, and EventGuid keys Events.
    /// </summary>
    [Serializable]
    public class NetworkDataSet : DataSet
    {
        private EventsDataTable _events;
        private JobsDataTable _jobs;
        private JobStatusDataTable _jobStatus;

        public NetworkDataSet()
        {
            InitClass();
        }

        /// <summary>
        /// Builds the typed tables, then reads the serialized schema, which carries the extended
        /// properties, and the rows from the diffgram, so a data set sent to a peer arrives typed,
        /// with its rows and its extended properties (as strings).
        /// </summary>
        protected NetworkDataSet(SerializationInfo info, StreamingContext context)
        {
            InitClass();
            ReadXmlSchema(new XmlTextReader(new StringReader((string)info.GetValue("XmlSchema", typeof(string)))));
            string diffGram = (string)info.GetValue("XmlDiffGram", typeof(string));
            ReadXml(new XmlTextReader(new StringReader(diffGram)), XmlReadMode.DiffGram);
        }

        public new EventsDataTable Events
        {
            get { return _events; }
        }

        public JobsDataTable Jobs
        {
            get { return _jobs; }
        }

        public JobStatusDataTable JobStatus
        {
            get { return _jobStatus; }
        }

        public static string SinceTimeKey(string tableName)
        {
            return tableName + ".SinceTime";
        }

        public static string LastUpdatedTimeUtcKey(string tableName)
        {
            return tableName + ".LastUpdatedTimeUtc";
        }

        public static string LastUpdatedTicksFilter(long ticks)
        {
            return String.Format("LastUpdatedTicks > {0}", ticks);
        }

        private void InitClass()
        {
            DataSetName = "NetworkDataSet";

            _events = new EventsDataTable();
            AddColumns(_events,
                "EventGuid", typeof(string), "Message", typeof(string), "MessageID", typeof(int),
                "Category", typeof(int), "Severity", typeof(int), "ComputerName", typeof(string),
                "PrinterName", typeof(string), "ContextData", typeof(string), "UtcTimestamp", typeof(DateTime),
                "LastUpdatedTicks", typeof(long));

            _jobs = new JobsDataTable();
            AddColumns(_jobs,
                "JobGuid", typeof(string), "ComputerName", typeof(string), "ComputerGuid", typeof(string),
                "PrinterName", typeof(string), "PrinterGuid", typeof(string), "SpoolerID", typeof(int),
                "DocumentName", typeof(string), "MachineName", typeof(string), "UserName", typeof(string),
                "SubmittedTime", typeof(DateTime), "SchedulePriority", typeof(int), "ScheduleStartTime", typeof(int),
                "ScheduleUntilTime", typeof(int), "DataType", typeof(string), "NotifyUser", typeof(string),
                "PrintProcessor", typeof(string), "LastUpdatedTicks", typeof(long));

            _jobStatus = new JobStatusDataTable();
            AddColumns(_jobStatus,
                "JobGuid", typeof(string), "Size", typeof(uint), "PagesTotal", typeof(uint),
                "PagesPrinted", typeof(uint), "Status", typeof(string), "StatusFlags", typeof(uint),
                "Errors", typeof(int), "Warnings", typeof(int), "Finalized", typeof(bool),
                "LastUpdatedTicks", typeof(long));

            // Made without constraints, because FinalizeJobsOnPrinter clears Jobs before JobStatus.
            Relations.Add(new DataRelation("Jobs_JobStatus", _jobs.Columns["JobGuid"], _jobStatus.Columns["JobGuid"], false));
        }

        /// <summary>
        /// Adds the name and type pairs as columns, keys the table on its first column and adds
        /// it to the data set.
        /// </summary>
        private void AddColumns(DataTable table, params object[] namesAndTypes)
        {
            for (int i = 0; i < namesAndTypes.Length; i += 2)
            {
                table.Columns.Add((string)namesAndTypes[i], (Type)namesAndTypes[i + 1]);
            }
            table.PrimaryKey = new DataColumn[] { table.Columns[0] };
            Tables.Add(table);
        }

        public class EventsDataTable : DataTable
        {
            public EventsDataTable() : base("Events")
            {
            }

            public int Count
            {
                get { return Rows.Count; }
            }

            public EventsRow NewEventsRow()
            {
                return (EventsRow)NewRow();
            }

            public void AddEventsRow(EventsRow row)
            {
                Rows.Add(row);
            }

            protected override Type GetRowType()
            {
                return typeof(EventsRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new EventsRow(builder);
            }
        }

        public class JobsDataTable : DataTable
        {
            public JobsDataTable() : base("Jobs")
            {
            }

            public JobsRow NewJobsRow()
            {
                return (JobsRow)NewRow();
            }

            public void AddJobsRow(JobsRow row)
            {
                Rows.Add(row);
            }

            protected override Type GetRowType()
            {
                return typeof(JobsRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new JobsRow(builder);
            }
        }

        public class JobStatusDataTable : DataTable
        {
            public JobStatusDataTable() : base("JobStatus")
            {
            }

            public int Count
            {
                get { return Rows.Count; }
            }

            public JobStatusRow NewJobStatusRow()
            {
                return (JobStatusRow)NewRow();
            }

            public void AddJobStatusRow(JobStatusRow row)
            {
                Rows.Add(row);
            }

            public JobStatusRow FindByJobGuid(string jobGuid)
            {
                return (JobStatusRow)Rows.Find(jobGuid);
            }

            protected override Type GetRowType()
            {
                return typeof(JobStatusRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new JobStatusRow(builder);
            }
        }

        public class EventsRow : DataRow
        {
            internal EventsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string EventGuid { get { return (string)this["EventGuid"]; } set { this["EventGuid"] = value; } }
            public string Message { get { return (string)this["Message"]; } set { this["Message"] = value; } }
            public int MessageID { get { return (int)this["MessageID"]; } set { this["MessageID"] = value; } }
            public int Category { get { return (int)this["Category"]; } set { this["Category"] = value; } }
            public int Severity { get { return (int)this["Severity"]; } set { this["Severity"] = value; } }
            public string ComputerName { get { return (string)this["ComputerName"]; } set { this["ComputerName"] = value; } }
            public string PrinterName { get { return (string)this["PrinterName"]; } set { this["PrinterName"] = value; } }
            public string ContextData { get { return (string)this["ContextData"]; } set { this["ContextData"] = value; } }
            public DateTime UtcTimestamp { get { return (DateTime)this["UtcTimestamp"]; } set { this["UtcTimestamp"] = value; } }
            public long LastUpdatedTicks { get { return (long)this["LastUpdatedTicks"]; } set { this["LastUpdatedTicks"] = value; } }
        }

        public class JobsRow : DataRow
        {
            internal JobsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string JobGuid { get { return (string)this["JobGuid"]; } set { this["JobGuid"] = value; } }
            public string ComputerName { get { return (string)this["ComputerName"]; } set { this["ComputerName"] = value; } }
            public string ComputerGuid { get { return (string)this["ComputerGuid"]; } set { this["ComputerGuid"] = value; } }
            public string PrinterName { get { return (string)this["PrinterName"]; } set { this["PrinterName"] = value; } }
            public string PrinterGuid { get { return (string)this["PrinterGuid"]; } set { this["PrinterGuid"] = value; } }
            public int SpoolerID { get { return (int)this["SpoolerID"]; } set { this["SpoolerID"] = value; } }
            public string DocumentName { get { return (string)this["DocumentName"]; } set { this["DocumentName"] = value; } }
            public string MachineName { get { return (string)this["MachineName"]; } set { this["MachineName"] = value; } }
            public string UserName { get { return (string)this["UserName"]; } set { this["UserName"] = value; } }
            public DateTime SubmittedTime { get { return (DateTime)this["SubmittedTime"]; } set { this["SubmittedTime"] = value; } }
            public int SchedulePriority { get { return (int)this["SchedulePriority"]; } set { this["SchedulePriority"] = value; } }
            public int ScheduleStartTime { get { return (int)this["ScheduleStartTime"]; } set { this["ScheduleStartTime"] = value; } }
            public int ScheduleUntilTime { get { return (int)this["ScheduleUntilTime"]; } set { this["ScheduleUntilTime"] = value; } }
            public string DataType { get { return (string)this["DataType"]; } set { this["DataType"] = value; } }
            public string NotifyUser { get { return (string)this["NotifyUser"]; } set { this["NotifyUser"] = value; } }
            public string PrintProcessor { get { return (string)this["PrintProcessor"]; } set { this["PrintProcessor"] = value; } }
            public long LastUpdatedTicks { get { return (long)this["LastUpdatedTicks"]; } set { this["LastUpdatedTicks"] = value; } }
        }

        public class JobStatusRow : DataRow
        {
            internal JobStatusRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string JobGuid { get { return (string)this["JobGuid"]; } set { this["JobGuid"] = value; } }
            public uint Size { get { return (uint)this["Size"]; } set { this["Size"] = value; } }
            public uint PagesTotal { get { return (uint)this["PagesTotal"]; } set { this["PagesTotal"] = value; } }
            public uint PagesPrinted { get { return (uint)this["PagesPrinted"]; } set { this["PagesPrinted"] = value; } }
            public string Status { get { return (string)this["Status"]; } set { this["Status"] = value; } }
            public uint StatusFlags { get { return (uint)this["StatusFlags"]; } set { this["StatusFlags"] = value; } }
            public int Errors { get { return (int)this["Errors"]; } set { this["Errors"] = value; } }
            public int Warnings { get { return (int)this["Warnings"]; } set { this["Warnings"] = value; } }
            public bool Finalized { get { return (bool)this["Finalized"]; } set { this["Finalized"] = value; } }
            public long LastUpdatedTicks { get { return (long)this["LastUpdatedTicks"]; } set { this["LastUpdatedTicks"] = value; } }
        }
    }
}
