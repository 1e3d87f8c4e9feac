using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace MediaExplorer.Services;

/// <summary>
/// The vector data behind the map picker, read once from a resource embedded in the app. Polygons are
/// projected once here, at the coordinates they'll be drawn at, so the map is a handful of frozen paths
/// rather than thousands of points laid out every time.
/// </summary>
internal static class WorldAtlas
{
    // Equirectangular projection, twice as wide as high: ten map units per degree.
    public const double Width = 3600;
    public const double Height = 1800;
    private const int Cell = 4; // degrees per spatial-index bucket — see IndexCities

    private sealed record Atlas(
        IReadOnlyList<MapRegion> Countries,
        IReadOnlyList<MapRegion> States,
        IReadOnlyList<MapCity> Cities,
        IReadOnlyList<MapRegion> Lakes,
        Dictionary<(int X, int Y), MapCity[]> Grid)
    {
        // Visits every bucket the box touches; each bucket is sorted by rank, so its scan stops at the
        // first city ranked below maxRank.
            public IEnumerable<MapCity> PlacesIn(double west, double east, double south, double north, int maxRank)
        {
            int x0 = (int)Math.Floor(west / Cell), x1 = (int)Math.Floor(east / Cell);
            int y0 = (int)Math.Floor(south / Cell), y1 = (int)Math.Floor(north / Cell);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                {
                    if (!Grid.TryGetValue((x, y), out MapCity[]? bucket)) continue;
                    foreach (MapCity city in bucket)
                    {
                        if (city.Rank > maxRank) break;
                        if (city.Longitude >= west && city.Longitude <= east
                            && city.Latitude >= south && city.Latitude <= north)
                            yield return city;
                    }
                }
        }
    }

    private static readonly Lazy<Atlas> Data = new(Load);

    // Loaded on first use.
    public static IReadOnlyList<MapRegion> Countries => Data.Value.Countries;
    public static IReadOnlyList<MapRegion> States => Data.Value.States;
    public static IReadOnlyList<MapCity> Cities => Data.Value.Cities;
    public static IReadOnlyList<MapRegion> Lakes => Data.Value.Lakes;

    /// <summary>
    /// Every city up to the given rank inside a box of longitudes and latitudes, bucket by bucket and
    /// most important first within each bucket. The box doesn't wrap around the date line.
    /// </summary>
    public static IEnumerable<MapCity> PlacesIn(double west, double east, double south, double north, int maxRank)
        => Data.Value.PlacesIn(west, east, south, north, maxRank);

    /// <summary>Longitude/latitude to map coordinates — flat equirectangular, the whole world in one plane.</summary>
    public static Point Project(double longitude, double latitude)
        => new((longitude + 180) / 360 * Width, (90 - latitude) / 180 * Height);

    private static Atlas Load()
    {
        using Stream stream = typeof(WorldAtlas).Assembly.GetManifestResourceStream("MediaExplorer.Assets.WorldDetail.json")
            ?? throw new InvalidOperationException("The world map is not in the app.");
        using JsonDocument document = JsonDocument.Parse(stream);
        JsonElement root = document.RootElement;
        IReadOnlyList<MapCity> cities = ReadCities(root.GetProperty("places"));
        return new(
            ReadRegions(root.GetProperty("countries")),
            ReadRegions(root.GetProperty("states")),
            cities,
            root.TryGetProperty("lakes", out JsonElement lakes) ? ReadRegions(lakes) : Array.Empty<MapRegion>(),
            IndexCities(cities));
    }

    // Each region has a name, its polygons, and optionally a marker point where its label goes.
    private static IReadOnlyList<MapRegion> ReadRegions(JsonElement items)
    {
        var regions = new List<MapRegion>();
        foreach (JsonElement item in items.EnumerateArray())
        {
            StreamGeometry? shape = BuildShape(item.GetProperty("p"));
            if (shape is null) continue;
            Point? marker = null;
            if (item.TryGetProperty("a", out JsonElement centre)
                && centre.ValueKind == JsonValueKind.Array
                && centre.GetArrayLength() >= 2) // [longitude, latitude]
                marker = Project(centre[0].GetDouble(), centre[1].GetDouble());
            regions.Add(new MapRegion(item.GetProperty("n").GetString() ?? "", shape, marker));
        }
        return regions;
    }

    private static IReadOnlyList<MapCity> ReadCities(JsonElement items)
    {
        var cities = new List<MapCity>();
        foreach (JsonElement item in items.EnumerateArray())
        {
            // A blank name has nothing to label and shouldn't render as a stray dot.
            string? name = item.GetProperty("n").GetString();
            if (!string.IsNullOrWhiteSpace(name))
                cities.Add(new(name, item.GetProperty("x").GetDouble(),
                    item.GetProperty("y").GetDouble(), item.GetProperty("r").GetInt32()));
        }
        cities.Sort((left, right) => left.Rank.CompareTo(right.Rank));
        return cities;
    }

    // A 4° spatial index over every city, each bucket sorted by rank, so a view only reads the buckets
    // it overlaps.
    private static Dictionary<(int X, int Y), MapCity[]> IndexCities(IReadOnlyList<MapCity> cities)
    {
        var buckets = new Dictionary<(int, int), List<MapCity>>();
        foreach (MapCity city in cities)
        {
            var key = ((int)Math.Floor(city.Longitude / Cell), (int)Math.Floor(city.Latitude / Cell));
            if (!buckets.TryGetValue(key, out List<MapCity>? bucket))
                buckets[key] = bucket = new List<MapCity>();
            bucket.Add(city);
        }
        var index = new Dictionary<(int, int), MapCity[]>(buckets.Count);
        foreach ((var key, List<MapCity> bucket) in buckets)
        {
            bucket.Sort((left, right) => left.Rank.CompareTo(right.Rank));
            index[key] = bucket.ToArray();
        }
        return index;
    }

    // The polygon rings (each a list of [longitude, latitude] pairs) as one filled path, even-odd rule so
    // the lakes and holes nested inside a country come out as holes. Null when no ring has a point to
    // draw.
    private static StreamGeometry? BuildShape(JsonElement polygons)
    {
        var geometry = new StreamGeometry { FillRule = FillRule.EvenOdd };
        bool drawn = false;
        using (StreamGeometryContext context = geometry.Open())
        {
            foreach (JsonElement polygon in polygons.EnumerateArray())
                foreach (JsonElement ring in polygon.EnumerateArray())
                {
                    bool started = false;
                    foreach (JsonElement point in ring.EnumerateArray())
                    {
                        if (point.GetArrayLength() < 2) continue;
                        Point projected = Project(point[0].GetDouble(), point[1].GetDouble());
                        if (!started)
                        {
                            context.BeginFigure(projected, isFilled: true, isClosed: true);
                            started = true;
                            drawn = true;
                        }
                        else context.LineTo(projected, isStroked: true, isSmoothJoin: false);
                    }
                }
        }
        if (!drawn) return null;
        geometry.Freeze();
        return geometry;
    }
}
