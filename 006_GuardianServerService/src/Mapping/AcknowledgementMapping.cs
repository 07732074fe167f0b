using System;
using System.Collections.Generic;
using System.Linq;
using Guardian.Core.Models.Acknowledgements;
using Guardian.EfCore.Models.Eset;
using Guardian.Server.Service.Models.Gui;

namespace Guardian.Server.Service.Mapping
{
    /// <summary>
    /// Pure mappers between the acknowledgement wire models (Guardian.Core)
    /// and the EF entities, plus the GUI projections. No I/O and no repository dependency.
    ///
    /// The acknowledgement key is the client-supplied AckId, kept as a string end to end.
    /// </summary>
    public static class AcknowledgementMapping
    {
        // Closed vocabulary of detection log classes.
        private static readonly HashSet<string> LogClasses =
            new HashSet<string>(System.StringComparer.Ordinal) { "virus", "web", "firewall", "device" };

        /// <summary>
        /// Build the header entities from the wire items. Items that fail validation are dropped;
        /// on duplicate ids the last body wins in the first-seen position; child logs that do not
        /// validate are skipped (the header is kept regardless).
        /// </summary>
        public static List<Acknowledgement> ToEntities(IEnumerable<AcknowledgementItem> items)
        {
            var byId = new Dictionary<string, Acknowledgement>(System.StringComparer.Ordinal);
            var order = new List<string>();

            // A null input is treated as empty and gives an empty list.
            foreach (var item in items ?? System.Linq.Enumerable.Empty<AcknowledgementItem>())
            {
                var entity = ToEntity(item);
                if (entity == null) continue;

                // Last-wins body against the FIRST seen position: once an id is accepted it stays in
                // its original slot (de-dup order never changes), so a later duplicate replaces the
                // stored body rather than silently losing its changes.
                if (!byId.ContainsKey(entity.AckId)) order.Add(entity.AckId);
                // Replacing the entry keeps the body from the latest duplicate. Order stays tied
                // to the first sighting, so with ids A, B, A the result is [A(second body), B].
                byId[entity.AckId] = entity;
            }

            // Every id in order is also a key in byId, so this lookup cannot miss.
            return order.Select(id => byId[id]).ToList();
        }

        /// <summary>Build one header entity (with its validated child logs) from a wire item, or null if invalid.</summary>
        public static Acknowledgement ToEntity(AcknowledgementItem item)
        {
            var ackId = Text(item?.AckId);
            // Items without an id or a creation time are rejected outright, because both are
            // needed to key and order the acknowledgement.
            if (ackId == null || !item.CreatedAtUtc.HasValue) return null;

            return new Acknowledgement
            {
                AckId = ackId,
                CreatedAtUtc = AsUtc(item.CreatedAtUtc.Value),
                Actor = Text(item.Actor)?.ToLowerInvariant(),
                Source = Text(item.Source)?.ToLowerInvariant(),
                Comment = Text(item.Comment),
                Reason = Text(item.Reason),
                LogCount = System.Math.Max(0, item.LogCount),
                Logs = (item.Logs ?? new List<AcknowledgementLogItem>())
                    .Select(log => ToEntity(ackId, log))
                    .Where(log => log != null)
                    .ToList()
            };
        }

        /// <summary>
        /// Returns null for a log whose class is outside LogClasses or that lacks a hostname or
        /// time. The caller filters these out and keeps the header.
        /// </summary>
        private static AcknowledgementLog ToEntity(string ackId, AcknowledgementLogItem log)
        {
            // Lower-casing comes before the membership test, so "Virus" is accepted as "virus".
            var logClass = Text(log?.LogClass)?.ToLowerInvariant();
            var hostname = Text(log?.Hostname);
            // Time is only checked for emptiness and is stored without trimming or parsing.
            if (logClass == null || !LogClasses.Contains(logClass) || hostname == null || string.IsNullOrEmpty(log.Time))
                return null;

            return new AcknowledgementLog
            {
                AckId = ackId,
                LogClass = logClass,
                Hostname = hostname,
                Time = log.Time,
                Name = Text(log.Name),
                Process = Text(log.Process)
            };
        }

        /// <summary>GUI per-detection "was acknowledged" chip; null when nothing covers the log.</summary>
        public static GuiDetectionAck ToGuiDetectionAck(Acknowledgement acknowledgement)
        {
            return acknowledgement == null
                ? null
                : new GuiDetectionAck
                {
                    CreatedAtUtc = AsUtc(acknowledgement.CreatedAtUtc),
                    Actor = acknowledgement.Actor,
                    Source = acknowledgement.Source,
                    Comment = acknowledgement.Comment
                };
        }

        /// <summary>GUI acknowledgement-list projection.</summary>
        public static GuiAcknowledgement ToGui(AcknowledgementSummary summary)
        {
            // Summary.Acknowledgement is dereferenced without a null check, so callers must supply
            // it.
            return new GuiAcknowledgement
            {
                AckId = summary.Acknowledgement.AckId,
                CreatedAtUtc = AsUtc(summary.Acknowledgement.CreatedAtUtc),
                Actor = summary.Acknowledgement.Actor,
                Source = summary.Acknowledgement.Source,
                Comment = summary.Acknowledgement.Comment,
                Reason = summary.Acknowledgement.Reason,
                LogCount = summary.Acknowledgement.LogCount,
                MatchedCount = summary.MatchedCount
            };
        }

        /// <summary>
        /// Local values are converted to UTC, while Unspecified values are only relabelled as UTC
        /// and their clock digits stay the same.
        /// </summary>
        private static DateTime AsUtc(DateTime value)
        {
            return value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
            };
        }

        /// <summary>
        /// Blank or whitespace input becomes null, which lets callers use a single null test for
        /// "missing".
        /// </summary>
        private static string Text(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
