/*
 * Moves files to the Windows Recycle Bin and brings chosen ones back by their original paths. Send
 * deletes through the VisualBasic file API with the recycle option. Restore walks the bin's items
 * through the Shell.Application COM object. For each item it rebuilds the original path with
 * OriginalPath and runs the item's restore verb with InvokeRestore. Paths are compared
 * case-insensitively, and Restore returns only the paths it actually restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.FileIO;

namespace MediaExplorer.Services;

public static class RecycleBin
{
    public static void Send(string path)
    {
        // Blank paths and missing files are ignored silently, so nothing is raised to the caller.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

        FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
    }

    public static List<string> Restore(IReadOnlyList<string> originalPaths)
    {
        // The set drops blank entries and paths that differ only in case; an empty result returns
        // before any COM work.
        var wanted = new HashSet<string>(originalPaths.Where(path => !string.IsNullOrWhiteSpace(path)), StringComparer.OrdinalIgnoreCase);
        var restored = new List<string>();
        if (wanted.Count == 0) return restored;

        var shellType = Type.GetTypeFromProgID("Shell.Application") ?? throw new InvalidOperationException("The Windows Recycle Bin is not available.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic bin = shell.NameSpace(10);
        dynamic items = bin.Items();
        int count = (int)items.Count;
        // Matches are collected first and restored in a second pass, so the indexed walk over
        // items finishes before any item leaves the bin.
        var matches = new List<dynamic>();

        for (int i = 0; i < count; i++)
        {
            dynamic item = items.Item(i);
            dynamic original = OriginalPath(item);
            if (original.Length > 0 && wanted.Contains(original))
                matches.Add(item);
        }

        foreach (dynamic item in matches)
        {
            dynamic original = OriginalPath(item);
            // If two bin items share an original path, only the first one that restores is used; a
            // failed restore keeps the path wanted for a later match.
            if (!wanted.Contains(original) || !InvokeRestore(item)) continue;

            wanted.Remove(original);
            restored.Add(original);
        }

        return restored;
    }

    private static bool InvokeRestore(dynamic item)
    {
        try
        {
            dynamic verbs = item.Verbs();
            int count = (int)verbs.Count;
            for (int i = 0; i < count; i++)
            {
                dynamic verb = verbs.Item(i);
                string name = ((string)verb.Name) ?? "";
                // Accelerator ampersands are stripped, so "&Restore" becomes "Restore"; the first
                // verb containing "restore" or "undelete" is run.
                name = name.Replace("&", "", StringComparison.Ordinal).Trim();
                if (name.Contains("undelete", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("restore", StringComparison.OrdinalIgnoreCase))
                {
                    verb.DoIt();
                    return true;
                }
            }
        }
        catch (Exception error)
        {
            // Any failure is logged and returned as false, so Restore skips that item.
            AppLog.Write($"Couldn't restore from the Recycle Bin: {error.Message}");
        }

        return false;
    }

    private static string OriginalPath(dynamic item)
    {
        string? name, extension;
        // A failure here returns "", which Restore treats as no match.
        try { name = (string)item.Name; extension = Path.GetExtension((string)item.Path); }
        catch (Exception) { return ""; }
        if (string.IsNullOrWhiteSpace(name)) return "";
        // The shown name drops a known extension when Explorer hides them; the bin's $R file keeps it.
        if (!string.IsNullOrEmpty(extension) && !name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) name += extension;

        string? deletedFrom = null;
        try
        {
            deletedFrom = item.ExtendedProperty("System.Recycle.DeletedFrom") as string;
        }
        catch (Exception) { return ""; }
        if (string.IsNullOrWhiteSpace(deletedFrom)) return "";

        deletedFrom = deletedFrom!.Trim().Trim('"');
        // If DeletedFrom already ends with the file name it is used as is; otherwise the name is
        // appended, e.g. C:\Photos\ plus a.jpg gives C:\Photos\a.jpg.
        if (string.Equals(Path.GetFileName(deletedFrom), name, StringComparison.OrdinalIgnoreCase))
            return deletedFrom;

        return Path.Combine(deletedFrom.TrimEnd('\\', '/'), name);
    }
}
