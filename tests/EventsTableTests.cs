/*
 * Tests EventsTable by routing EventData through an EventRouter, which is installed as the
 * service's global router before the table is constructed. Each test reads events back through
 * GetNetworkDataSet into a fresh NetworkDataSet, either unfiltered or filtered by a since
 * timestamp.
 */
using System;
using System.Collections;
using EventSystem;
using EventSystem.Router;
using Maestro.Library;
using Maestro.Library.Networking;
using Xunit;

namespace Maestro.Service.Tests
{
    public class EventsTableTests : IDisposable
    {
        private readonly EventRouter _router = new EventRouter();
        private readonly EventsTable _eventsTable;

        public EventsTableTests()
        {
            MaestroService.globalEventRouter = _router;
            _eventsTable = new EventsTable();
        }

        public void Dispose()
        {
            _eventsTable.Dispose();
        }

        private void Route(string message, string messageID)
        {
            // Every routed event carries an Inventory node in its XML, so the tests can check that
            // the node is stripped from the stored context data.
            _router.RouteEvent(new EventData
            {
                Message = message, MessageID = messageID, CategoryID = 2, SeverityID = 3,
                ComputerName = "PC1", PrinterName = "printer",
                Xml = "<Event><Printer>printer</Printer><Inventory><Item /></Inventory></Event>"
            });
        }

        private NetworkDataSet GetEvents(Hashtable filterProperties)
        {
            NetworkDataSet nds = new NetworkDataSet();
            _eventsTable.GetNetworkDataSet(nds, NetworkDataType.Events, filterProperties);
            return nds;
        }

        [Fact]
        public void RoutedEventsComeBackOldestFirstWithoutTheInventoryNode()
        {
            Route("first", "101");
            Route("second", "102");

            // A null filter returns every stored event, oldest first, and stamps the result with
            // the Events last-updated key.
            NetworkDataSet nds = GetEvents(null);

            Assert.Equal(2, nds.Events.Count);
            NetworkDataSet.EventsRow first = (NetworkDataSet.EventsRow)nds.Events.Rows[0];
            Assert.Equal("first", first.Message);
            Assert.Equal(101, first.MessageID);
            Assert.Equal(2, first.Category);
            Assert.Equal("<Event><Printer>printer</Printer></Event>", first.ContextData);
            Assert.Equal("second", ((NetworkDataSet.EventsRow)nds.Events.Rows[1]).Message);
            Assert.True(nds.ExtendedProperties.ContainsKey(NetworkDataSet.LastUpdatedTimeUtcKey("Events")));
        }

        [Fact]
        public void ASinceTimeReturnsOnlyLaterEvents()
        {
            Route("before", "1");
            Hashtable filter = new Hashtable();
            // The timestamp falls between the two routes, so only the later event passes the
            // filter.
            filter[NetworkDataSet.SinceTimeKey("Events")] = TimestampProvider.GetCurrentTimestamp();
            Route("after", "2");

            NetworkDataSet nds = GetEvents(filter);

            Assert.Equal(1, nds.Events.Count);
            Assert.Equal("after", ((NetworkDataSet.EventsRow)nds.Events.Rows[0]).Message);
        }

        [Fact]
        public void AnEventWithANonNumericMessageIDIsDropped()
        {
            // An event whose MessageID cannot be read as a number is dropped, while the numeric
            // one after it is still stored.
            Route("bad", "abc");
            Route("good", "5");

            NetworkDataSet nds = GetEvents(null);

            Assert.Equal(1, nds.Events.Count);
            Assert.Equal("good", ((NetworkDataSet.EventsRow)nds.Events.Rows[0]).Message);
        }
    }
}
