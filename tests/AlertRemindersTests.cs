/*
 * Checks AlertReminders against the registry. A fresh GUID-named key keeps runs apart, and a
 * stored time reads back to the tick through a new instance. Removal shows both in memory and
 * after a reload.
 */
using System;
using Xunit;

namespace Maestro.Service.Tests
{
    public class AlertRemindersTests
    {
        [Fact]
        public void RemindersAreKeptInTheRegistryUntilRemoved()
        {
            string keyName = "Root:AlertReminders" + Guid.NewGuid().ToString("N");
            DateTime sent = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);

            new AlertReminders(keyName).SetTimeLastAlertSent("{item}", sent);
            AlertReminders loaded = new AlertReminders(keyName);
            Assert.Equal(sent.Ticks, loaded["{item}"].Ticks);

            loaded.RemoveAlertReminder("{item}");
            Assert.False(loaded.ContainsKey("{item}"));
            Assert.False(new AlertReminders(keyName).ContainsKey("{item}"));
        }

        [Fact]
        public void AReminderExpiresAtTheEndOfItsInterval()
        {
            // A reminder already 300 seconds old with a 300-second interval counts as expired,
            // while one 290 seconds old does not.
            Assert.True(AlertReminders.ReminderExpired(DateTime.UtcNow.AddSeconds(-300), 300));
            Assert.False(AlertReminders.ReminderExpired(DateTime.UtcNow.AddSeconds(-290), 300));
        }
    }
}
