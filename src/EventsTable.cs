using System;
using System.Data;
using System.Timers;
using System.Collections;
using System.Diagnostics;
using System.Xml;

using Seagull.Framework.XML;

using Maestro.Library;
using Maestro.Library.Networking;
using EventSystem.Router;

namespace Maestro.Service
{
    /// <summary>
    /// The Event Repository
    /// </summary>
    public sealed class EventsTable : IDisposable
    {
        /// <summary>
        /// Timer period for the purge; keep it equal to _purgeIntervalIn100NanoSeconds below, 60
        /// 000 ms = 600 000 000 ticks.
        /// </summary>
        private const Int32 _purgeInterval = (60000);                    // 60 x 1000 ms = 1 mins
        /// <summary>
        /// Age cutoff in DateTime ticks of 100 ns each.
        /// </summary>
        private const Int64 _purgeIntervalIn100NanoSeconds = 600000000;  // 60 x 10^7 = 1 mins

        private System.Timers.Timer   _purgeTimer;
		private NetworkDataSet        _networkDataSet;
        private readonly string       _eventsSinceTimeKey;
        private readonly string       _eventsLastUpdatedTimeUtcKey;
		private EventRouter           _eventRouter;
        private Boolean               _alreadyDisposed = false;
        
        /// <summary>
        /// Default constructor for EventsTable
        /// </summary>
        public EventsTable()
        {
            // The Event Window Data
			_networkDataSet = new NetworkDataSet();

            _eventsSinceTimeKey         = NetworkDataSet.SinceTimeKey(_networkDataSet.Events.TableName);
            _eventsLastUpdatedTimeUtcKey= NetworkDataSet.LastUpdatedTimeUtcKey(_networkDataSet.Events.TableName);

            // Get the global EventRouter
			_eventRouter = MaestroService.globalEventRouter;
            // Attach OnEventMessage() as observer of events
            _eventRouter.OnEventReceived += new EventRouter.EventReceivedHandler(OnEventMessage);

            // create the conditional Event purger
            _purgeTimer = new System.Timers.Timer();
            _purgeTimer.Elapsed  += new ElapsedEventHandler(PurgeStaleEvents);
            _purgeTimer.Interval  = _purgeInterval;   // 1 mins
            _purgeTimer.AutoReset = true;
            _purgeTimer.Enabled   = true;
        }

        /// <summary>
        /// This method supports the .NET Framework infrastructure
        /// and is not intended to be used directly from application code.
        /// Implement this method to release resources used by the instance of the class. 
        /// </summary>
        public void Dispose()
        {
            //GUIDELINE... dispose code
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///  Class Terminator
        /// </summary>
        ~EventsTable()
        {
            //GUIDELINE... finalize code
			Dispose(false);
        }

        /// <summary>
        /// Instance Implementation of IDisposable interface
        /// This internal method is intended to check a flag so that the dispose code is only called once.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            //GUIDELINE... dispose pattern... 
            if (!_alreadyDisposed)
            {
                if (disposing)
                {
                    _eventRouter.OnEventReceived -= new EventRouter.EventReceivedHandler(OnEventMessage);
					_purgeTimer.Dispose();
                    _networkDataSet.Dispose();
                }
            }
            // Indicate that the instance has been disposed.
            _alreadyDisposed = true;
        }

		/// <summary>
		/// Event Handler for Message Events
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="eventDataArgs"></param>
        private void OnEventMessage(object sender, EventDataArgs eventDataArgs)
        {
            try
            {
                NetworkDataSet.EventsRow row;
                lock(_networkDataSet.Events)
                {
                    // A detached row keeps its values in the table's shared column storage, so it
                    // is filled under the lock too. It becomes visible at AddEventsRow.
                    row         = _networkDataSet.Events.NewEventsRow();                
                    row.EventGuid       = Guid.NewGuid().ToString("B");  // pad with braces
                    row.Message         = eventDataArgs.EventData.Message;
                    // A non-numeric MessageID throws here, and so does malformed XML in
                    // RemoveUnusedNodes. The catch below only traces, so the event is dropped.
                    row.MessageID       = Int32.Parse(eventDataArgs.EventData.MessageID);
                    row.Category        = eventDataArgs.EventData.CategoryID;
                    row.Severity        = eventDataArgs.EventData.SeverityID;
                    row.ComputerName    = eventDataArgs.EventData.ComputerName;
                    row.PrinterName     = eventDataArgs.EventData.PrinterName;
                    row.ContextData     = RemoveUnusedNodes(eventDataArgs.EventData.Xml);
                }
                
                lock (_networkDataSet.Events)
                {
                    // The timestamp is taken under the same lock as the add, and GetNetworkDataSet
                    // stamps its reply under this lock too. So no row can carry a time earlier
                    // than a reply's stamp and still appear only after that reply.
                    row.UtcTimestamp    = TimestampProvider.GetCurrentTimestamp();
                    row.LastUpdatedTicks= row.UtcTimestamp.Ticks;
                    _networkDataSet.Events.AddEventsRow(row);
                }
                
                //... performance monitor
                PerformancePublisher   Pub = Maestro.Service.PerformancePublisher.Instance;
                PerformanceMsg         Msg = new PerformanceMsg();
                // EventsTotal is a delta that the publisher adds to its running total. Unset
                // fields stay at Int32.MinValue and are ignored, and ThreadID stays 0, so these
                // posts merge into the entry for id 0.
                Msg.EventsTotal   = 1;
                // Count is read outside the lock, so it is a snapshot that may already be out of
                // date.
                Msg.EventsInTable = _networkDataSet.Events.Count;
                Pub.PostResult(Msg);
            }
            catch (Exception ex)
            {
                if (MaestroService.TraceLevelSwitch.TraceError)
                {
                    Trace.TraceError("EventsTable.OnEventMessage   Exception message: {0}\n", ex.Message);
                }
            }
        }

		private string	RemoveUnusedNodes( string xml )
        {
			// Delete the Inventory node as it is no used by any event, and it is usually the biggest node.
			XmlDocument doc = new SafeXmlDocument();
			doc.LoadXml( xml );
			// Only the first Inventory child of a root Event element is removed. Any other
			// document still comes back re-serialized by OuterXml.
			XmlNode node = doc.SelectSingleNode( "/Event/Inventory" );
			if( node != null )
				node.ParentNode.RemoveChild(node);
			return doc.OuterXml;
		}

		public void GetNetworkDataSet(NetworkDataSet nds, NetworkDataType dataType, Hashtable filterProperties)
		{
			Int64    sinceInUTCTicks = 0;

			if ((dataType & NetworkDataType.Events) != NetworkDataType.Events)
				return;

			if(   (filterProperties != null)
			   && (filterProperties.ContainsKey(_eventsSinceTimeKey)))
			{
				// indicated "wanttime"
				DateTime    sinceTime = (DateTime)filterProperties[_eventsSinceTimeKey];
				// Kind is not converted. The ticks are compared directly against UTC timestamps,
				// so a local-time value shifts the window.
				sinceInUTCTicks       = sinceTime.Ticks;
			}
            
            string  filterAfterStr   = NetworkDataSet.LastUpdatedTicksFilter(sinceInUTCTicks);

            try
            {
                lock(_networkDataSet.Events)
                {
                    //... read the timestamp of the last updated time
    				DateTime	lastUpdatedTime      = TimestampProvider.GetCurrentTimestamp();
    				// ToBinary keeps the DateTime Kind along with the ticks, so the receiver must
    				// decode it with DateTime.FromBinary. The stamp is read before any row is
    				// copied.
    				nds.ExtendedProperties[_eventsLastUpdatedTimeUtcKey] = lastUpdatedTime.ToBinary();
    			
    				DataRow[]	matchingRows;
    				// A missing key, or a since time of DateTime.MinValue (0 ticks), returns every
    				// row, oldest first.
    				if (sinceInUTCTicks > 0)
                        matchingRows      = _networkDataSet.Events.Select(filterAfterStr, "UtcTimestamp");
    				else
                        matchingRows      = _networkDataSet.Events.Select("", "UtcTimestamp");
    					
                    foreach ( DataRow sourceRow in matchingRows) 
                    {
                        NetworkDataSet.EventsRow  destRow = nds.Events.NewEventsRow();
                        // The ItemArray copy needs nds.Events to have the same columns in the same
                        // order. EventGuid is copied too, so an event keeps its id across
                        // requests.
                        destRow.ItemArray                 = sourceRow.ItemArray;  // exact copy

                        nds.Events.Rows.Add(destRow);
                    }
                }
            }
            catch (InvalidOperationException exInval)
            {
                if (MaestroService.TraceLevelSwitch.TraceError)
                {
                    Trace.TraceError("EventsTable.GetNetworkDataSet   InvalidOperationException    Exception message: {0}\n", exInval.Message);
                }
          
                // Clear probably failed b/c of active threads reading data but this is just
                // events that really don't have importance if they're deleted ...
                // so clear under lock if we can
                try
                {
                    // Any InvalidOperationException while copying empties the whole events table,
                    // and nds may already hold some of the rows.
                    lock(_networkDataSet.Events)
                    {
                        _networkDataSet.Events.Clear();
                    }
                }
                catch (Exception ex)
                {
                    if (MaestroService.TraceLevelSwitch.TraceError)
                    {
                        Trace.TraceError("EventsTable.GetNetworkDataSet   Failed while clearing event table.   Exception message: {0}\n", ex.Message);
                    }
                }
            }
            catch(Exception ex)
            {
				if (MaestroService.TraceLevelSwitch.TraceError)
				{
					Trace.TraceError("EventsTable.GetNetworkDataSet   Exception message: {0}\n", ex.Message);
				}
			}
		}

        /// <summary>
        /// Timer Event for purging stale events
        /// </summary>
        /// <param name="source"></param>
        /// <param name="eventArg"></param>
		private void PurgeStaleEvents(Object source, ElapsedEventArgs eventArg)
		{
			// Unlocked quick check; an empty table skips the pass without touching the timer.
			if (_networkDataSet.Events.Rows.Count > 0)
			{
                // Disabled while purging so a slow pass cannot overlap the next Elapsed.
                // Re-enabling in finally restarts the full one-minute countdown.
                _purgeTimer.Enabled = false;
                try
                {
                    DateTime  currentTimestamp    = TimestampProvider.GetCurrentTimestamp();
                    // Rows last updated more than 60 s ago are deleted. With a 60 s timer, a row
                    // lives between 60 and about 120 s. Added at 0:05 after a purge at 0:00, it is
                    // 55 s old at 1:00 and kept, then 115 s old at 2:00 and deleted.
                    string    selectStatement     = String.Format("LastUpdatedTicks < {0}", currentTimestamp.Ticks - _purgeIntervalIn100NanoSeconds);

                    lock(_networkDataSet.Events)
                    {
    					DataRow[]	matchingRows        = _networkDataSet.Events.Select(selectStatement);
    					if (matchingRows != null)
    					{
    						int rowsCount = matchingRows.GetLength(0);
    						// Delete only marks the rows. AcceptChanges then removes them, and it
    						// also commits any other pending changes in the table.
    						foreach (NetworkDataSet.EventsRow row in matchingRows)
    							row.Delete();

    						if (rowsCount > 0)
    							_networkDataSet.Events.AcceptChanges();
    					}
                    }
                }
                catch (Exception ex)
                {
                    if (MaestroService.TraceLevelSwitch.TraceError)
                    {
                        Trace.TraceError("EventsTable::PurgeStaleEvents.  Exception Message: {0}\n", ex.Message);
                    }
                }
                finally
                {
                    _purgeTimer.Enabled = true;
                }
			}
		}
    }
}
