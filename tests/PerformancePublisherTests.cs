using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace Maestro.Service.Tests
{
    public class PerformancePublisherTests
    {
        private static PerformanceMsg Message(int threadId, int value)
        {
            return new PerformanceMsg
            {
                ThreadID = threadId, EventsTotal = value, EventsInTable = value, ActiveJobs = value,
                JobsFinalizedTotal = value, JobsFinalizedNotPurged = value, ThreadsInPool = value
            };
        }

        private static long Counter(string counterName)
        {
            string category = (string)typeof(PerformancePublisher)
                .GetField("cnsCategory", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            using (PerformanceCounter counter = new PerformanceCounter(category, counterName, true))
            {
                return counter.RawValue;
            }
        }

        [Fact]
        public void PostedMessagesAreSummedIntoTheCounters()
        {
            PerformancePublisher publisher = PerformancePublisher.Instance;
            // Messages that other parts posted while the publisher was stopped wait in its queue;
            // a Stop of the running thread drops them.
            publisher.Start();
            publisher.Stop();
            Assert.True(publisher.Start());
            try
            {
                publisher.PostResult(Message(1, 2));
                publisher.PostResult(Message(2, 5));
                publisher.PostResult(Message(1, 3));
                // A thread that reports only its events adds nothing to the other counters.
                publisher.PostResult(new PerformanceMsg { ThreadID = 3, EventsTotal = 1 });

                // Totals add up per thread; the other counters take each thread's latest value.
                Assert.True(TestSupport.WaitFor(() => Counter("Total number of events") == 11));
                Assert.Equal(8, Counter("Number of events in table"));
                Assert.Equal(8, Counter("Number of active jobs"));
                Assert.Equal(10, Counter("Total number of jobs finalized"));
                Assert.Equal(8, Counter("Number of jobs already finalized in the Jobs tables but not yet purged"));
                Assert.Equal(8, Counter("Threads remaining in threadpool"));
            }
            finally
            {
                publisher.Stop();
            }
        }
    }
}
