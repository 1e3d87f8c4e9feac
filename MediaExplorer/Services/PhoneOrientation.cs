/*
 * Reads a phone photo's orientation without downloading the file, by reaching through reflection
 * into the MediaDevices library's non-public fields and internal WPD interfaces. TryRead takes the
 * file's object id and the device's property interface out of the MediaFileInfo, asks for that
 * object's property values, and walks them looking for an orientation entry. Reflection handles
 * for the key and variant members are cached in static fields after first use. A static flag
 * limits the diagnostic log of property names to one write, and every failure path, including any
 * exception, yields 1.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MediaExplorer.Helpers;
using MediaExplorer.Models;

namespace MediaExplorer.Services;

/// <summary>
/// Reads a photo's orientation from the phone.
/// 
/// The library's MediaFileInfo doesn't carry the EXIF orientation, but the object it came
/// from keeps access to the WPD property values that describe the file. So we ask those
/// values for the orientation - the 1..8 value cameras write into EXIF (tag 274) -
/// without downloading the file.
/// </summary>
internal static class PhoneOrientation
{
    /// <summary>
    /// Set by the first call that reaches either logging branch, the success path or the exception
    /// path, so only one property-name list or skip reason is ever written.
    /// </summary>
    private static bool _logged;
    private static PropertyInfo? _nameProperty;
    /// <summary>
    /// Reflection handles for PropertyKey.Name, PropertyKey.pid, PropVariant.uintVal and
    /// PropVariant.intVal, filled by ??= on first use and reused; a lookup that returned null is
    /// tried again on the next call.
    /// </summary>
    private static FieldInfo? _pidField, _uintField, _intField;

    /// <summary>
    /// The photo's orientation (1..8, 1 = as shot), or 1 when the phone doesn't say.
    /// </summary>
    public static ushort TryRead(MediaDevices.MediaFileInfo file)
    {
        try
        {
            var library = typeof(MediaDevices.MediaDevice).Assembly;

            // MediaFileInfo's non-public 'item' and 'device' fields, found by Field walking the
            // class hierarchy; if either is missing, the photo is treated as upright.
            var item = Field(file, "item");
            var mediaDevice = Field(file, "device");
            if (item is null || mediaDevice is null)
            {
                return 1;
            }

            string? objectId = item.GetType().GetProperty("Id")?.GetValue(item) as string;
            var deviceProperties = Field(mediaDevice, "deviceProperties");
            if (string.IsNullOrEmpty(objectId) || deviceProperties is null)
            {
                return 1;
            }

            var valuesType = library.GetType("MediaDevices.Internal.IPortableDeviceValues");
            var propertiesType = library.GetType("MediaDevices.Internal.IPortableDeviceProperties");
            var getValues = propertiesType?.GetMethod("GetValues");
            if (valuesType is null || getValues is null)
            {
                return 1;
            }

            // MethodInfo.Invoke copies out parameters back into this array, so the property
            // collection is read from args[2] after the call.
            object?[] args = { objectId, null, null };
            getValues.Invoke(deviceProperties, args);
            if (args[2] is null)
            {
                return 1;
            }
            object values = args[2]!;

            var getCount = valuesType.GetMethod("GetCount");
            // GetCount also reports through an out parameter, which Invoke writes back into
            // countArgs[0].
            object[] countArgs = { 0u };
            getCount!.Invoke(values, countArgs);
            uint count = (uint)countArgs[0];

            var getAt = valuesType.GetMethod("GetAt");
            var keyType = library.GetType("MediaDevices.Internal.PropertyKey")!;
            var variantType = library.GetType("MediaDevices.Internal.PropVariant")!;

            _nameProperty ??= keyType.GetProperty("Name");
            _pidField ??= keyType.GetField("pid", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            _uintField ??= variantType.GetField("uintVal", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            _intField ??= variantType.GetField("intVal", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

            ushort found = 1;
            var seen = new List<string?>();
            // Reads at most 64 entries even if the phone lists more; if several entries qualify,
            // the last one with a value in 1..8 wins.
            for (uint index = 0; index < count && index < 64; index++)
            {
                // Fresh key and variant instances are handed to GetAt to fill, and the filled ones
                // are taken back from getAtArgs rather than from these locals.
                object key = Activator.CreateInstance(keyType)!;
                object value = Activator.CreateInstance(variantType)!;
                object?[] getAtArgs = { index, key, value };
                getAt!.Invoke(values, getAtArgs);
                key = getAtArgs[1]!;
                value = getAtArgs[2]!;

                uint pid = _pidField?.GetValue(key) is uint p ? p : 0u;
                string? name = SafeName(key);
                // Collects up to 24 non-blank names for the diagnostic line, and only while that
                // line has not yet been written.
                if (!_logged && seen.Count < 24 && !string.IsNullOrWhiteSpace(name))
                {
                    seen.Add(name);
                }

                // Matches by pid 274 or by a name containing "orient" in any case, so a property
                // named, say, 'ImageOrientation' counts even with another pid.
                bool isOrientation = pid == 274
                    || (name is not null && name.IndexOf("orient", StringComparison.OrdinalIgnoreCase) >= 0);
                if (!isOrientation)
                {
                    continue;
                }

                int orientation = Number(value);
                if (orientation >= 1 && orientation <= 8)
                {
                    found = (ushort)orientation;
                }
            }

            if (!_logged)
            {
                _logged = true;
                AppLog.Write(seen.Count == 0
                    ? "The iPhone did not list photo properties."
                    : "Photo properties: " + string.Join(", ", seen));
            }

            // Only non-normal results are logged, giving one line per rotated photo.
            if (found > 1)
            {
                AppLog.Write($"Orientation for {file.Name}: {found}");
            }

            return found;
        }
        catch (Exception ex)
        {
            // Any reflection or COM failure ends the scan; its reason is logged only if nothing
            // has been logged yet.
            if (!_logged)
            {
                _logged = true;
                AppLog.Write("Orientation property was skipped: " + ex.Message);
            }
            return 1;
        }
    }

    /// <summary>
    /// Looks for a non-public instance field by name on the object's type and then on each base
    /// type, stopping before object; returns null when no type declares it.
    /// </summary>
    private static object? Field(object source, string name)
    {
        for (var type = source.GetType(); type is not null && type != typeof(object); type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            if (field is not null)
            {
                return field.GetValue(source);
            }
        }
        return null;
    }

    private static string? SafeName(object key)
    {
        // A Name getter that throws counts as no name, so one bad key does not end the whole scan.
        try { return _nameProperty?.GetValue(key) as string; }
        catch (Exception) { return null; }
    }

    private static int Number(object variant)
    {
        // Try the unsigned value first, then the signed one; anything outside 1..8 means "as shot".
        if (_uintField?.GetValue(variant) is uint value && value >= 1 && value <= 8)
        {
            return (int)value;
        }
        // Example: uintVal 6 returns 6; uintVal 0 with intVal 3 returns 3; uintVal 9 with intVal 9
        // returns 1.
        if (_intField?.GetValue(variant) is int signed && signed >= 1 && signed <= 8)
        {
            return signed;
        }
        return 1;
    }
}
