/*
 * Makes a copy of a set of logs without the entries in which any string property contains an
 * exclude value, ignoring case. FilterLogs runs FilterLogDetail on each log kind. FilterLogDetail
 * copies a detail object property by property through reflection and filters only its generic Logs
 * property, asking ContainsExcludedValue about each entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Guardian.Core.Models.Eset;
using Serilog;

namespace Guardian.Client.Service.Extensions;

public static class LogFilteringExtensions
{
    /// <summary>
    /// Only the eight detail properties are set on the new result, and each is filtered on its own.
    /// </summary>
    public static RMMAllLogsResult FilterLogs(
        this RMMAllLogsResult logs,
        IEnumerable<string> excludeValues)
    {
        return new RMMAllLogsResult
        {
            Virlog = FilterLogDetail(logs.Virlog, excludeValues),
            Warnlog = FilterLogDetail(logs.Warnlog, excludeValues),
            Sent = FilterLogDetail(logs.Sent, excludeValues),
            Auditlog = FilterLogDetail(logs.Auditlog, excludeValues),
            Epfwlog = FilterLogDetail(logs.Epfwlog, excludeValues),
            Urllog = FilterLogDetail(logs.Urllog, excludeValues),
            Devctrllog = FilterLogDetail(logs.Devctrllog, excludeValues),
            Hipslog = FilterLogDetail(logs.Hipslog, excludeValues)
        };
    }

    private static T? FilterLogDetail<T>(T? logDetail, IEnumerable<string>? excludeValues)
        where T : class, new()
    {
        if (logDetail == null)
        {
            return null;
        }

        // Null exclude values return the input instance itself, so the caller gets no copy.
        if (excludeValues == null)
        {
            return logDetail;
        }

        // Create a new instance to ensure we've got a fresh copy
        var filteredDetail = new T();

        // Copy all properties
        foreach (var property in typeof(T).GetProperties())
        {
            // Special handling for Logs property
            if (property.Name == "Logs" && property.PropertyType.IsGenericType)
            {
                // The as cast gives null for lists of value types, and then the copy keeps the
                // Logs value that new T() left.
                var logs = property.GetValue(logDetail) as IEnumerable<object>;
                if (logs != null)
                {
                    var logType = property.PropertyType.GetGenericArguments()[0];
                    // Example: with exclude values ["eicar"], an entry with a string property
                    // "EICAR test" is dropped, because the ordinal case-insensitive IndexOf finds
                    // it at 0.
                    var filteredLogs = logs
                        .Where(log => !ContainsExcludedValue(log, excludeValues))
                        .ToList();

                    // Only replace the list if we actually filtered something
                    if (filteredLogs.Count < logs.Count())
                    {
                        var resultList = (IList)Activator.CreateInstance(
                            typeof(List<>).MakeGenericType(logType))!;

                        foreach (var log in filteredLogs)
                        {
                            resultList.Add(log);
                        }

                        property.SetValue(filteredDetail, resultList);
                    }
                    else
                    {
                        // Nothing was removed, so the input and the copy share the original list
                        // instance.
                        property.SetValue(filteredDetail, logs);
                    }
                }
            }
            else
            {
                property.SetValue(filteredDetail, property.GetValue(logDetail));
            }
        }

        return filteredDetail;
    }

    private static bool ContainsExcludedValue(object obj, IEnumerable<string> excludeValues)
    {

        foreach (var property in obj.GetType().GetProperties())
        {
            if (property.PropertyType == typeof(string))
            {
                var value = property.GetValue(obj) as string;
                // An empty exclude value matches every non-null string, since IndexOf of an empty
                // string returns 0; null values and non-string properties are never checked.
                if (value != null &&
                    excludeValues.Any(excludeValue => value.IndexOf(excludeValue, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
            }
        }
        return false;
    }
}
