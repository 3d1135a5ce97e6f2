/*
 * Queries the Windows Update Agent through late-bound COM for software updates that are neither
 * installed nor hidden, and pairs the results with the last successful detection time read from
 * the registry. Collect counts every matching update by severity but keeps details for at most
 * MaximumUpdates of them, each with up to 20 article IDs. Each COM object is released once it is
 * no longer needed, and the finally block releases any that remain if the search stops early. Any
 * exception during the search yields null rather than a partial report.
 */
using Microsoft.Win32;
using System.Globalization;
using System.Runtime.InteropServices;

namespace VelroNo.Agent;

internal static class WindowsUpdateComplianceCollector
{
    /// <summary>
    /// This limits only the detailed entries; the total, security and critical counts still include
    /// updates beyond it.
    /// </summary>
    internal const int MaximumUpdates = 100;

    internal static UpdateComplianceDescription? Collect()
    {
        var lastScan = ReadLastScan();
        dynamic? session = null;
        dynamic? searcher = null;
        dynamic? result = null;
        dynamic? collection = null;
        dynamic? update = null;
        try
        {
            var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (sessionType is null)
            {
                // When the Update Session COM class isn't registered, only the scan time is
                // reported, with zero counts; if that time is missing too, nothing is reported.
                return lastScan is null ? null : new UpdateComplianceDescription(lastScan, 0, 0, 0, []);
            }

            session = Activator.CreateInstance(sessionType);
            searcher = session.CreateUpdateSearcher();
            searcher.ClientApplicationID = "VelroNo Inventory Agent";
            // The search uses locally cached update metadata instead of contacting the update
            // service.
            searcher.Online = false;
            result = searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Software'");
            collection = result.Updates;
            int count = (int)collection.Count;
            var updates = new List<MissingUpdateDescription>();
            var securityCount = 0;
            var criticalCount = 0;
            for (var index = 0; index < count; index++)
            {
                update = collection.Item(index);
                var severity = NormalizeSeverity(Convert.ToString(update.MsrcSeverity, CultureInfo.InvariantCulture));
                // Any recognized severity counts as security, so "Moderate" raises securityCount
                // but not criticalCount, while "Important" raises both.
                if (severity != "unspecified") securityCount++;
                if (severity is "critical" or "important") criticalCount++;
                // Updates past the cap are counted above, then released and skipped without
                // details.
                if (updates.Count >= MaximumUpdates)
                {
                    Marshal.FinalReleaseComObject(update);
                    update = null;
                    continue;
                }
                dynamic articles = update.KBArticleIDs;
                var articleIds = new List<string>();
                for (var article = 0;
                     article < (int)articles.Count
                     && articleIds.Count < 20;
                     article++)
                {
                    articleIds.Add(Convert.ToString(articles.Item(article), CultureInfo.InvariantCulture) ?? "");
                }
                Marshal.FinalReleaseComObject(articles);
                var updateId = Convert.ToString(update.Identity.UpdateID, CultureInfo.InvariantCulture) ?? Guid.Empty.ToString();
                var title = Clean(Convert.ToString(update.Title, CultureInfo.InvariantCulture)) ?? "Windows update";
                // Article IDs that converted to null became empty strings above and are filtered
                // out here.
                updates.Add(new MissingUpdateDescription(
                    updateId,
                    title,
                    articleIds.Where(value => value.Length > 0).ToArray(),
                    severity,
                    (bool)update.RebootRequired
                ));
                Marshal.FinalReleaseComObject(update);
                // Nulling the reference after release stops the finally block from releasing the
                // same object again.
                update = null;
            }
            return new UpdateComplianceDescription(lastScan, count, securityCount, criticalCount, updates);
        }
        catch
        {
            // A failed scan is not reported, so it can't pass for a machine with nothing missing.
            return null;
        }
        finally
        {
            // Objects are released from the most recently acquired to the oldest; update is still
            // set only if an exception interrupted an item.
            foreach (object? value in new object?[] { update, collection, result, searcher, session })
            {
                if (value is not null && Marshal.IsComObject(value))
                {
                    Marshal.FinalReleaseComObject(value);
                }
            }
        }
    }

    /// <summary>
    /// The value is trimmed and lowercased, so " Critical " maps to "critical"; null, blank or
    /// unrecognized text becomes "unspecified".
    /// </summary>
    internal static string NormalizeSeverity(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "critical" => "critical",
        "important" => "important",
        "moderate" => "moderate",
        "low" => "low",
        _ => "unspecified"
    };

    /// <summary>
    /// A missing key or value, unparsable text or a registry error gives null; a time without an
    /// offset is taken as UTC.
    /// </summary>
    private static DateTimeOffset? ReadLastScan()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Detect",
                writable: false);
            return DateTimeOffset.TryParse(
                Convert.ToString(key?.GetValue("LastSuccessTime"), CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var result)
                ? result
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null so callers can substitute a default, as Collect
    /// does for titles.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
