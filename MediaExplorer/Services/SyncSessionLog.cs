/*
 * Holds the per-file lines of the current sync session in memory, shared process-wide behind one
 * lock. Begin clears earlier lines and sets Running. Add stamps each line with the UTC time and
 * keeps only the newest 4000. Snapshot returns copies of the lines, so readers never see later
 * changes. End clears Running but keeps the lines for later viewing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediaExplorer.Models;

namespace MediaExplorer.Services;

public static class SyncSessionLog
{
    private static readonly object Gate = new();
    private static readonly List<SyncLogLine> Items = new();

    public static bool Running { get; private set; }

    public static void Begin()
    {
        lock (Gate)
        {
            Items.Clear();
            Running = true;
        }
    }

    public static void Add(string fileName, string action, long bytes, string note)
    {
        lock (Gate)
        {
            Items.Add(new SyncLogLine
            {
                Utc = DateTime.UtcNow,
                FileName = fileName,
                Action = action,
                Bytes = bytes,
                Note = note
            });
            // On the 4001st line RemoveRange(0, 1) drops the oldest line, keeping the newest 4000.
            if (Items.Count > 4000)
            {
                Items.RemoveRange(0, Items.Count - 4000);
            }
        }
    }

    public static List<SyncLogLine> Snapshot()
    {
        lock (Gate)
        {
            // Each line is copied field by field, so the returned list shares no objects with
            // Items.
            return Items.Select(line => new SyncLogLine
            {
                Utc = line.Utc, FileName = line.FileName, Action = line.Action,
                Bytes = line.Bytes, Note = line.Note
            }).ToList();
        }
    }

    public static void End()
    {
        lock (Gate)
        {
            Running = false;
        }
    }
}
