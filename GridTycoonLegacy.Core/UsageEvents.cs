/*
 * Keeps a JSON-file queue of app usage events of type start, heartbeat or end. Load and Parse turn
 * the file into a list; Enqueue adds a copy to it, RequestPayload builds a request body for one
 * event, Remove and IncrementAttempts update it by QueueId, and Save writes it back. Stored rows
 * use the same snake_case keys as the request body, plus underscore-prefixed queue fields. Parsing
 * and serializing both drop any event that fails IsValid. The list has a size cap, and when it is
 * full, Enqueue drops heartbeats before other events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GridTycoonLegacy.Core
{
    /// <summary>
    /// When filled in by this code, QueuedAt and EventTime hold round-trip UTC text; Attempts and
    /// DurationSeconds are clamped to zero or more on load and enqueue.
    /// </summary>
    public sealed class UsageEvent
    {
        public string QueueId { get; set; }
        public string QueuedAt { get; set; }
        public int Attempts { get; set; }
        public long UserId { get; set; }
        public string AppKind { get; set; }
        public string AppIdentifier { get; set; }
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string AppVersion { get; set; }
        public string LauncherVersion { get; set; }
        public string UsageSessionId { get; set; }
        public string EventType { get; set; }
        public long DurationSeconds { get; set; }
        public string EventTime { get; set; }
    }

    public static class UsageEventQueue
    {
        /// <summary>
        /// Default cap for Enqueue; callers may pass another limit, and anything below 1 is treated
        /// as 1.
        /// </summary>
        public const int MaximumEvents = 2048;

        /// <summary>
        /// A missing, unreadable or malformed file gives an empty list, so the next Save replaces
        /// it with a fresh queue.
        /// </summary>
        public static List<UsageEvent> Load(string path)
        {
            try
            {
                return File.Exists(path) ? Parse(File.ReadAllText(path, Encoding.UTF8)) : new List<UsageEvent>();
            }
            catch { return new List<UsageEvent>(); }
        }

        /// <summary>
        /// Writes to a .tmp file first and then swaps it in with File.Replace; if Replace throws,
        /// it falls back to copying over the target and deleting the temp file. A path with no
        /// directory part skips folder creation.
        /// </summary>
        public static void Save(string path, IEnumerable<UsageEvent> events)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, Serialize(events), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                try { File.Replace(temporary, path, null); }
                catch
                {
                    File.Copy(temporary, path, true);
                    File.Delete(temporary);
                }
            }
            else File.Move(temporary, path);
        }

        /// <summary>
        /// A parse error or a root that is not an array yields an empty list; rows that are not
        /// objects or fail IsValid are dropped. Rows missing a queue id or a time get fresh values,
        /// so parsing the same text twice can give such rows different QueueIds.
        /// </summary>
        public static List<UsageEvent> Parse(string json)
        {
            var result = new List<UsageEvent>();
            object value;
            try { value = Json.Deserialize(json ?? string.Empty); }
            catch { return result; }
            foreach (object item in Json.Array(value))
            {
                UsageEvent parsed = FromDictionary(Json.Object(item));
                if (IsValid(parsed))
                {
                    if (string.IsNullOrWhiteSpace(parsed.QueueId)) parsed.QueueId = Guid.NewGuid().ToString("D").ToLowerInvariant();
                    if (string.IsNullOrWhiteSpace(parsed.QueuedAt)) parsed.QueuedAt = UtcNowText();
                    if (string.IsNullOrWhiteSpace(parsed.EventTime)) parsed.EventTime = UtcNowText();
                    result.Add(parsed);
                }
            }
            return result;
        }

        /// <summary>
        /// Invalid events are dropped here, so Save never writes a row that Parse would reject.
        /// </summary>
        public static string Serialize(IEnumerable<UsageEvent> events)
        {
            var values = new List<Dictionary<string, object>>();
            foreach (UsageEvent item in events ?? Enumerable.Empty<UsageEvent>())
                if (IsValid(item)) values.Add(ToStoredDictionary(item));
            return Json.Serialize(values);
        }

        /// <summary>
        /// The caller's object is not stored; the returned copy carries the assigned QueueId and
        /// times, and null means the event was invalid and nothing was added.
        /// </summary>
        public static UsageEvent Enqueue(List<UsageEvent> events, UsageEvent value, int maximumEvents = MaximumEvents)
        {
            if (events == null) throw new ArgumentNullException("events");
            if (!IsValid(value)) return null;
            // The copy is made through a round trip via the stored dictionary, so the list never
            // shares an instance with the caller.
            UsageEvent copy = Clone(value);
            if (string.IsNullOrWhiteSpace(copy.QueueId)) copy.QueueId = Guid.NewGuid().ToString("D").ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(copy.QueuedAt)) copy.QueuedAt = UtcNowText();
            if (string.IsNullOrWhiteSpace(copy.EventTime)) copy.EventTime = UtcNowText();
            copy.Attempts = Math.Max(0, copy.Attempts);
            copy.DurationSeconds = Math.Max(0, copy.DurationSeconds);
            // While full, the first heartbeat in the list is removed, or the first event if there
            // is none. For example, with 2048 events and a heartbeat at index 5, that heartbeat
            // goes and the new event becomes the 2048th.
            int limit = Math.Max(1, maximumEvents);
            while (events.Count >= limit)
            {
                int heartbeat = events.FindIndex(delegate(UsageEvent candidate)
                {
                    return string.Equals(candidate.EventType, "heartbeat", StringComparison.OrdinalIgnoreCase);
                });
                events.RemoveAt(heartbeat >= 0 ? heartbeat : 0);
            }
            events.Add(copy);
            return copy;
        }

        /// <summary>
        /// Returns the first event in list order for that user, or null; a null list counts as
        /// empty.
        /// </summary>
        public static UsageEvent FirstForUser(IEnumerable<UsageEvent> events, long userId)
        {
            return (events ?? Enumerable.Empty<UsageEvent>()).FirstOrDefault(delegate(UsageEvent item) { return item.UserId == userId; });
        }

        /// <summary>
        /// QueueId is matched ignoring case; only the first match is removed, and the result says
        /// whether one was found.
        /// </summary>
        public static bool Remove(List<UsageEvent> events, string queueId)
        {
            if (events == null || string.IsNullOrWhiteSpace(queueId)) return false;
            int index = events.FindIndex(delegate(UsageEvent item) { return string.Equals(item.QueueId, queueId, StringComparison.OrdinalIgnoreCase); });
            if (index < 0) return false;
            events.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Returns the new count, or 0 when the list is null or no event matches; an event already
        /// at 1 attempt returns 2.
        /// </summary>
        public static int IncrementAttempts(List<UsageEvent> events, string queueId)
        {
            if (events == null) return 0;
            UsageEvent item = events.FirstOrDefault(delegate(UsageEvent candidate) { return string.Equals(candidate.QueueId, queueId, StringComparison.OrdinalIgnoreCase); });
            if (item == null) return 0;
            item.Attempts++;
            return item.Attempts;
        }

        /// <summary>
        /// The wire fields plus the launcher credentials, with null credentials sent as empty
        /// strings; the underscore-prefixed queue fields are not included.
        /// </summary>
        public static Dictionary<string, object> RequestPayload(UsageEvent item, string launcherSessionToken, string launcherDeviceId)
        {
            Dictionary<string, object> payload = ToWireDictionary(item);
            payload["launcher_session_token"] = launcherSessionToken ?? string.Empty;
            payload["launcher_device_id"] = launcherDeviceId ?? string.Empty;
            return payload;
        }

        /// <summary>
        /// An event is valid when it has a positive UserId, a non-blank AppKind, a UsageSessionId
        /// that parses as a Guid, and an EventType of start, heartbeat or end, in any case.
        /// </summary>
        private static bool IsValid(UsageEvent item)
        {
            Guid sessionId;
            if (item == null || item.UserId <= 0 || string.IsNullOrWhiteSpace(item.AppKind) || !Guid.TryParse(item.UsageSessionId, out sessionId)) return false;
            return string.Equals(item.EventType, "start", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.EventType, "heartbeat", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.EventType, "end", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null row, which covers non-object items, gives null, and IsValid then rejects it.
        /// </summary>
        private static UsageEvent FromDictionary(IDictionary<string, object> row)
        {
            if (row == null) return null;
            return new UsageEvent
            {
                QueueId = Json.String(row, "_queue_id"),
                QueuedAt = Json.String(row, "_queued_at"),
                Attempts = Math.Max(0, Json.Int(row, "_attempts")),
                UserId = Json.Long(row, "user_id"),
                AppKind = Json.String(row, "app_kind"),
                AppIdentifier = Json.String(row, "app_identifier"),
                Category = Json.String(row, "category"),
                DisplayName = Json.String(row, "display_name"),
                AppVersion = Json.String(row, "app_version"),
                LauncherVersion = Json.String(row, "launcher_version"),
                UsageSessionId = Json.String(row, "usage_session_id"),
                EventType = Json.String(row, "event_type"),
                DurationSeconds = Math.Max(0, Json.Long(row, "duration_seconds")),
                EventTime = Json.String(row, "event_time")
            };
        }

        /// <summary>
        /// Adds the queue-only fields on top of the wire row; these keys exist only in the stored
        /// file.
        /// </summary>
        private static Dictionary<string, object> ToStoredDictionary(UsageEvent item)
        {
            Dictionary<string, object> row = ToWireDictionary(item);
            row["_queue_id"] = item.QueueId ?? string.Empty;
            row["_queued_at"] = item.QueuedAt ?? string.Empty;
            row["_attempts"] = Math.Max(0, item.Attempts);
            return row;
        }

        /// <summary>
        /// A null item gives zeros and empty strings, and a blank EventTime is filled with the
        /// current time here as well.
        /// </summary>
        private static Dictionary<string, object> ToWireDictionary(UsageEvent item)
        {
            return new Dictionary<string, object>
            {
                { "user_id", item == null ? 0L : item.UserId },
                { "app_kind", item == null ? string.Empty : item.AppKind ?? string.Empty },
                { "app_identifier", item == null ? string.Empty : item.AppIdentifier ?? string.Empty },
                { "category", item == null ? string.Empty : item.Category ?? string.Empty },
                { "display_name", item == null ? string.Empty : item.DisplayName ?? string.Empty },
                { "app_version", item == null ? string.Empty : item.AppVersion ?? string.Empty },
                { "launcher_version", item == null ? string.Empty : item.LauncherVersion ?? string.Empty },
                { "usage_session_id", item == null ? string.Empty : item.UsageSessionId ?? string.Empty },
                { "event_type", item == null ? string.Empty : item.EventType ?? string.Empty },
                { "duration_seconds", item == null ? 0L : Math.Max(0, item.DurationSeconds) },
                { "event_time", item == null || string.IsNullOrWhiteSpace(item.EventTime) ? UtcNowText() : item.EventTime }
            };
        }

        /// <summary>
        /// Because it goes through a dictionary round trip, the copy also has negative counts
        /// clamped and a blank EventTime filled in.
        /// </summary>
        private static UsageEvent Clone(UsageEvent item)
        {
            return FromDictionary(ToStoredDictionary(item));
        }

        private static string UtcNowText()
        {
            // ISO 8601 round-trip text ending in Z, independent of the current culture.
            return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
