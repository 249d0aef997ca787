/*
 * Keeps a map from a string key to the time the last alert was sent, and mirrors it in registry
 * values under one key so that a later instance reloads it. The constructor loads every stored
 * value. SetTimeLastAlertSent writes to both the map and the registry, and RemoveAlertReminder
 * deletes from both. Failures are traced rather than thrown, so after an error the map and the
 * registry can differ.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using Microsoft.Win32;

using Seagull.Framework.Utility;

namespace Maestro.Service
{
    /// <summary>
    /// Summary description for AlertReminders.
    /// </summary>
    public class AlertReminders : Dictionary<string, DateTime>
    {
        /// <summary>
        /// Subkey name combined with Storage.Registry.RootName for every registry read and write in
        /// this class.
        /// </summary>
        private string _registryStorageKeyName;

        /// <summary>
        /// Loading runs in the constructor, so stored entries are present as soon as the object
        /// exists; a failed load leaves the dictionary empty or partial.
        /// </summary>
        public AlertReminders(string registryStorageKeyName)
        {
            _registryStorageKeyName = registryStorageKeyName;

            // load the records from the registry...
            LoadAlertReminders();
        }

        public void SetTimeLastAlertSent(string guid, DateTime timeSent)
        {
            try
            {
                // The dictionary is updated before the registry write, so if the write fails the
                // in-memory time has still changed.
                this[guid] = timeSent;

                // write to the registry
                using (RegistryKey key = RegistryUtility.CreateKey(Storage.Registry.RootName, _registryStorageKeyName))
                {
                    // The time is stored as its 64-bit tick count in a QWord value named by the
                    // key, which LoadAlertReminders turns back into a DateTime.
                    if(key != null)
                        key.SetValue(guid, timeSent.Ticks, RegistryValueKind.QWord);
                }
            }
            catch (Exception ex)
            {
                if (MaestroService.TraceLevelSwitch.TraceError)
                {
                    Trace.TraceError("AlertReminders.SetTimeLastAlertSent  Exception message: {0}\n", ex.Message);
                }
            }
        }

        private void LoadAlertReminders()
        {
            try
            {
                using(RegistryKey key = RegistryUtility.OpenKeyReadOnly(Storage.Registry.RootName, _registryStorageKeyName))
                {
                    if (key != null)
                    {
                        string[] values = key.GetValueNames();
                        foreach (string guid in values)
                        {
                            try
                            {
                                // A value that is not a QWord cannot be unboxed to Int64 and
                                // throws; the inner catch traces it and loading goes on with the
                                // next name. The rebuilt DateTime has Kind Unspecified.
                                this[guid] = new DateTime((Int64)key.GetValue(guid));
                            }
                            catch (Exception ex)
                            {
                                if (MaestroService.TraceLevelSwitch.TraceError)
                                {
                                    Trace.TraceError("AlertReminders.LoadAlertReminders  Error in reading alert record for inventory item {0}   Exception message: {1}\n", guid, ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (MaestroService.TraceLevelSwitch.TraceError)
                {
                    Trace.TraceError("AlertReminders.LoadAlertReminders  Exception message: {0}\n", ex.Message);
                }
            }
        }

        public void RemoveAlertReminder(string guid)
        {
            try
            {
                if (this.ContainsKey(guid))
                {
                    this.Remove(guid);
                }

                using (RegistryKey key = RegistryUtility.CreateKey(Storage.Registry.RootName, _registryStorageKeyName))
                {
                    // The value is deleted only when it exists, because
                    // RegistryKey.DeleteValue(name) throws for a missing value.
                    if (key.GetValue(guid) != null)
                    {
                        key.DeleteValue(guid);
                    }
                }
            }
            catch (Exception ex)
            {
                if (MaestroService.TraceLevelSwitch.TraceError)
                {
                    Trace.TraceError("AlertReminders.RemoveAlertReminder  Exception message: {0}\n", ex.Message);
                }
            }
        }

        /// <summary>
        /// Example: a last reminder at 12:00:00 with an interval of 300 seconds gives false at
        /// 12:04:59 and true from 12:05:00 on, because the comparison is &gt;=; elapsed time is
        /// measured against DateTime.UtcNow.
        /// </summary>
        public static Boolean ReminderExpired(DateTime lastReminderTime, Int32 reminderIntervalInSeconds)
        {
            return ((DateTime.UtcNow - lastReminderTime).TotalSeconds >= reminderIntervalInSeconds);
        }
    }
}
