/*
 * Keeps a newest-first history of sync runs as indented JSON in a fixed application data file,
 * capped at 500 entries. All file access goes through the Gate lock. Read separates a missing
 * file, which gives an empty list, from an unreadable one, which gives null. Load turns null into
 * an empty list for display. Append writes nothing on null, so a damaged file is never replaced by
 * a one-entry list. ExportExcel writes given entries to a spreadsheet XML file using the same date
 * and size conversions as the display helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Json;
using MediaExplorer.Models;

namespace MediaExplorer.Services;

public static class SyncHistoryStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly object Gate = new();

    private static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MediaExplorer", "sync-history.json");

    public static IReadOnlyList<SyncHistoryEntry> Load()
    {
        lock (Gate)
        {
            // The UI gets an empty list, not null, even when the file could not be parsed.
            return Read() ?? Array.Empty<SyncHistoryEntry>();
        }
    }

    public static void Append(SyncHistoryEntry entry)
    {
        lock (Gate)
        {
            // An unreadable file is kept, not replaced by this entry alone.
            var items = Read()?.ToList();
            if (items == null) return;
            // Index 0 keeps the list newest first.
            items.Insert(0, entry);
            // With 500 stored entries, inserting one makes 501, and RemoveRange(500, 1) drops the
            // single oldest entry.
            if (items.Count > 500)
            {
                items.RemoveRange(500, items.Count - 500);
            }

            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.WriteAllText(Path, JsonSerializer.Serialize(items, JsonOptions));
            }
            catch (Exception ex)
            {
                AppLog.Write($"Sync history could not be saved: {ex.Message}");
            }
        }
    }

    /// <summary>Writes a spreadsheet-model XML workbook that Excel opens directly.</summary>
    public static void ExportExcel(IReadOnlyList<SyncHistoryEntry> entries, string file)
    {
        var xml = new StringBuilder();
        // Header row with nine columns; the cells appended per entry below must stay in this same
        // order.
        xml.Append("<?xml version=\"1.0\"?>\r\n<?mso-application progid=\"Excel.Sheet\"?>\r\n<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">\r\n<Worksheet ss:Name=\"Sync history\"><Table>\r\n<Row>\r\n" +
                   "<Cell><Data ss:Type=\"String\">Date</Data></Cell>\r\n" +
                   "<Cell><Data ss:Type=\"String\">Device</Data></Cell>\r\n" +
                   "<Cell><Data ss:Type=\"String\">Images</Data></Cell>\r\n" +
                   "<Cell><Data ss:Type=\"String\">Videos</Data></Cell>\r\n" +
                   "<Cell><Data ss:Type=\"String\">Total size (GB)</Data></Cell>\r\n" +
                   "<Cell><Data ss:Type=\"String\">Skipped</Data></Cell>\r\n" +
                   "<Cell><Data ss:Type=\"String\">Details</Data></Cell>\r\n" +
                   "<Cell><Data ss:Type=\"String\">Errors</Data></Cell>\r\n" +
                   "<Cell><Data ss:Type=\"String\">Folder</Data></Cell>\r\n</Row>\r\n");
        foreach (var entry in entries)
        {
            xml.Append("<Row>");
            Cell(xml, When(entry));
            Cell(xml, entry.DeviceName);
            Number(xml, entry.Images);
            Number(xml, entry.Videos);
            // Bytes become binary gigabytes: 1,610,612,736 bytes / 1024^3 = 1.5.
            Number(xml, entry.Bytes / 1024.0 / 1024 / 1024);
            Number(xml, entry.Skipped);
            Cell(xml, entry.Details);
            Cell(xml, entry.Errors);
            Cell(xml, entry.Folder);
            xml.Append("</Row>");
        }

        xml.Append("</Table></Worksheet></Workbook>");
        // Not wrapped in try/catch, so I/O exceptions reach the caller, unlike Append.
        File.WriteAllText(file, xml.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Returns null only for a file that exists but fails to read or parse; callers rely on null to
    /// mean "do not overwrite".
    /// </summary>
    private static IReadOnlyList<SyncHistoryEntry>? Read()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return Array.Empty<SyncHistoryEntry>();
            }

            // A file holding JSON null deserializes to null and becomes an empty list.
            return JsonSerializer.Deserialize<List<SyncHistoryEntry>>(File.ReadAllText(Path), JsonOptions)
                   ?? new List<SyncHistoryEntry>();
        }
        catch (Exception ex)
        {
            AppLog.Write($"Sync history could not be read: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// FinishedUtc is shown in the machine's local time zone, to the minute.
    /// </summary>
    public static string When(SyncHistoryEntry entry) =>
        entry.FinishedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    public static string Gigabytes(SyncHistoryEntry entry) =>
        (entry.Bytes / 1024.0 / 1024 / 1024).ToString("0.000");

    private static void Cell(StringBuilder xml, string value) =>
        xml.Append("<Cell><Data ss:Type=\"String\">").Append(Escape(value)).Append("</Data></Cell>");

    /// <summary>
    /// Invariant culture keeps the decimal point a period whatever the user's locale, and "0.###"
    /// gives at most three decimals: 1.5 becomes "1.5", 2.0 becomes "2".
    /// </summary>
    private static void Number(StringBuilder xml, double value) =>
        xml.Append("<Cell><Data ss:Type=\"Number\">").Append(value.ToString("0.###", CultureInfo.InvariantCulture)).Append("</Data></Cell>");

    /// <summary>
    /// Replaces the XML special characters with entities so names and messages cannot break the
    /// markup; null becomes an empty cell.
    /// </summary>
    private static string Escape(string value) => SecurityElement.Escape(value ?? "") ?? "";
}
