using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Newtonsoft.Json;

using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Scheduler
{
    /// <summary>
    /// An event registered for an application at a time.
    /// </summary>
    public class ScheduledEvent
    {
        public string AppId { get; set; }

        public int EventId { get; set; }

        public DateTime When { get; set; }
    }

    /// <summary>
    /// The service's scheduled events, kept in a JSON file; disposing saves them.
    /// </summary>
    public sealed class Scheduler : IDisposable
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(Scheduler));

        private readonly string _StoragePath;
        private readonly List<ScheduledEvent> _Events;

        private Scheduler(string storagePath, List<ScheduledEvent> events)
        {
            _StoragePath = storagePath;
            _Events = events;
        }

        public static Scheduler CreateScheduler(string storagePath)
        {
            var events = File.Exists(storagePath) ? JsonConvert.DeserializeObject<List<ScheduledEvent>>(File.ReadAllText(storagePath)) : null;
            return new Scheduler(storagePath, events ?? new List<ScheduledEvent>());
        }

        /// <summary>
        /// Registers an event that fires once; null when it cannot be registered.
        /// </summary>
        public ScheduledEvent RegisterOneTimeEvent(string appId, int eventId, DateTime when)
        {
            if (string.IsNullOrEmpty(appId))
            {
                _Logger.Warn(string.Format("Event {0} has no application to register for", eventId));
                return null;
            }

            var scheduledEvent = new ScheduledEvent { AppId = appId, EventId = eventId, When = when };
            _Events.Add(scheduledEvent);
            _Logger.Info(string.Format("Registered event {0} for '{1}' at {2:o}", eventId, appId, when));
            return scheduledEvent;
        }

        /// <summary>
        /// The application of each registered event, in registration order.
        /// </summary>
        public List<string> GetEventsAppIdList()
        {
            return _Events.Select(scheduledEvent => scheduledEvent.AppId).ToList();
        }

        public void Dispose()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_StoragePath)));
            File.WriteAllText(_StoragePath, JsonConvert.SerializeObject(_Events, Formatting.Indented));
        }
    }
}
