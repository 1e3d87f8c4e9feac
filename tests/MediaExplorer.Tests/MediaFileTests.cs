/*
 * Exercises the app's media services against sample files read from a Data folder beside the test
 * assembly and against byte arrays built inline. It checks HEIC decoding, scaling and conversion
 * to JPEG and PNG, GPS reading from JPEG, HEIC and QuickTime atoms, poster extraction from a
 * video's cover box, thumbnail lifetime in PhotoItem, folder listing in LocalLibrary, and the
 * bundled world map. Each test builds and removes its own temporary folders, so the tests share no
 * state.
 */
using MediaExplorer.Models;
using MediaExplorer.Services;
using Xunit;

namespace MediaExplorer.Tests;

/// <summary>HEIC through libheif, GPS out of EXIF and QuickTime, and the world map's data.</summary>
public sealed class MediaFileTests
{
    /// <summary>
    /// Reads a sample from the Data folder next to the test assembly, so each sample must be copied
    /// to the build output.
    /// </summary>
    private static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", name));

    [Fact]
    public void HEIC_decodes_to_its_size_and_converts_to_a_JPEG()
    {
        byte[] heic = Data("gps.heic");
        Assert.True(HeicBitmap.IsHeic(heic));
        Assert.False(HeicBitmap.IsHeic(Data("plain.jpg")));
        Assert.Equal((64, 48), HeicBitmap.Size(heic));

        // A target width of 0 yields the full 64 by 48 image, while 32 yields 32 by 24, which
        // keeps the 4:3 ratio.
        var full = HeicBitmap.Decode(heic, 0, false);
        var scaled = HeicBitmap.Decode(heic, 32, false);
        Assert.Equal((64, 48), (full.PixelWidth, full.PixelHeight));
        Assert.Equal((32, 24), (scaled.PixelWidth, scaled.PixelHeight));
        // The test image runs from dark to bright red left to right.
        Assert.True(full.Pixels[(63 + 10 * 64) * 3] > full.Pixels[10 * 64 * 3] + 150);

        // Only the target file's extension tells Convert which format to write: .jpg must start
        // with the JPEG marker FF D8, and .png with the PNG signature.
        string folder = Directory.CreateTempSubdirectory("heic").FullName;
        string source = Path.Combine(folder, "IMG_0001.HEIC"), target = Path.Combine(folder, "IMG_0001.jpg");
        File.WriteAllBytes(source, heic);
        ImageConvert.Convert(source, target);
        Assert.Equal([0xFF, 0xD8], File.ReadAllBytes(target)[..2]);
        Assert.True(GeoLocation.TryLocate(File.ReadAllBytes(target), out double latitude, out _)); // the HEIC's Exif came along
        Assert.Equal(47.6062, latitude, 3);
        ImageConvert.Convert(source, Path.ChangeExtension(target, ".png"));
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(Path.ChangeExtension(target, ".png"))[..4]);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void Damaged_HEIC_is_refused_with_an_error()
    {
        // Cutting the file to its first 200 bytes must raise InvalidDataException and not some
        // other exception.
        byte[] heic = Data("gps.heic")[..200];
        Assert.Throws<InvalidDataException>(() => HeicBitmap.Decode(heic, 0, false));
    }

    [Fact]
    public void GPS_comes_out_of_a_photo_that_has_it_and_not_out_of_one_without()
    {
        Assert.True(GeoLocation.TryLocate(Data("gps.jpg"), out double latitude, out double longitude));
        Assert.Equal(47.6062, latitude, 3);
        Assert.Equal(-122.332, longitude, 3);

        Assert.True(GeoLocation.TryLocate(Data("gps.heic"), out latitude, out longitude));
        Assert.Equal((47.6062, -122.332), (Math.Round(latitude, 4), Math.Round(longitude, 3)));

        // A photo without GPS makes TryLocate return false instead of throwing.
        Assert.False(GeoLocation.TryLocate(Data("plain.jpg"), out _, out _));

        // A video's QuickTime "©xyz" atom: two-byte length, two-byte language, ISO 6709 text.
        byte[] movie = [0, 0, 0, 30, 0xA9, (byte)'x', (byte)'y', (byte)'z', 0, 18, 0x15, 0xC7, .. "+35.6895+139.6917/"u8];
        // The atom size 30 is 4 size bytes, 4 name bytes, 2 length bytes, 2 language bytes and the
        // 18 characters of the text, and the length field holds that same 18.
        Assert.True(GeoLocation.TryLocate(movie, out latitude, out longitude));
        Assert.Equal((35.6895, 139.6917), (latitude, longitude));
    }

    [Fact]
    public void A_video_poster_with_an_Exif_preview_comes_out_whole()
    {
        // The poster's APP1 holds a small preview JPEG whose end marker lies past the first 2 KB.
        byte[] preview = [0xFF, 0xD8, 0xFF, 0xDB, 0, 4, 0, 0, 0xFF, 0xD9];
        // The APP1 payload is 6 + 2500 + 10 = 2516 bytes, and its segment length counts its own
        // two bytes as well, giving 2518.
        byte[] app1 = [.. "Exif\0\0"u8, .. new byte[2500], .. preview];
        byte[] poster = [0xFF, 0xD8, 0xFF, 0xE1, (byte)((app1.Length + 2) >> 8), (byte)(app1.Length + 2), .. app1,
                         0xFF, 0xDA, 0, 2, .. Enumerable.Repeat((byte)0x11, 100), 0xFF, 0xD9];
        // The data box adds 16 bytes to the poster: 4 size bytes, the name and 8 more bytes, the
        // last four of which are zero. Only the low two size bytes are filled, so every box here
        // stays under 64 KB.
        byte[] data = [0, 0, (byte)((poster.Length + 16) >> 8), (byte)(poster.Length + 16), .. "data"u8, 0, 0, 0, 13, 0, 0, 0, 0, .. poster];
        byte[] movie = [0, 0, (byte)((data.Length + 8) >> 8), (byte)(data.Length + 8), .. "covr"u8, .. data];
        // Find must return the poster up to its last FF D9; stopping at the preview's end marker
        // inside APP1 would give a shorter array and fail here.
        Assert.Equal(poster, VideoPoster.Find(movie));
    }

    [Fact]
    public void A_purged_thumbnail_stays_gone_when_its_orientation_arrives()
    {
        var photo = new PhotoItem("o1", "IMG_0001.JPG", new DateTime(2024, 3, 5), 1, MediaKind.Image);
        var image = System.Windows.Media.Imaging.BitmapSource.Create(2, 1, 96, 96, System.Windows.Media.PixelFormats.Rgb24, null, new byte[6], 6);
        // The token from BeginLoad(2) goes back into TrySetThumbnail with the same 2 by 1 size.
        Assert.True(photo.TrySetThumbnail(photo.BeginLoad(2), image, 2, 1));
        photo.Retain();
        photo.ReleaseUse();
        // The test expects that once Retain and ReleaseUse have purged the thumbnail, an
        // orientation arriving late does not bring back a rotated one.
        photo.ApplyOrientation(6);
        Assert.Null(photo.Thumbnail);
    }

    [Fact]
    public void The_local_library_lists_its_photos_and_videos()
    {
        string folder = Directory.CreateTempSubdirectory("library").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "2024"));
        foreach (string name in new[] { "2024-03-05 a.JPG", "2024/b.mov", "._a.JPG", "notes.txt" })
            File.WriteAllBytes(Path.Combine(folder, name), [1, 2, 3]);

        // Of the four files, the test expects only the JPG and the MOV, leaving out the "._" file
        // and the text file.
        var all = LocalLibrary.List(folder, recursive: true).OrderBy(photo => photo.FileName).ToList();
        Assert.Equal([("2024-03-05 a.JPG", MediaKind.Image), ("b.mov", MediaKind.Video)], all.Select(photo => (photo.FileName, photo.Kind)));
        Assert.Equal(3UL, all[0].SizeBytes);
        // Headed by their folder; dated by a downloaded name's prefix, else by the last-write stamp.
        Assert.Equal((Path.GetFileName(folder), new DateTime(2024, 3, 5)), (all[0].GroupHeader, all[0].CapturedAt));
        Assert.Equal(("2024", File.GetLastWriteTime(Path.Combine(folder, "2024", "b.mov"))), (all[1].GroupHeader, all[1].CapturedAt));
        // A non-recursive listing skips the 2024 subfolder, and a folder that does not exist gives
        // an empty list rather than an error.
        Assert.Equal(["2024-03-05 a.JPG"], LocalLibrary.List(folder, recursive: false).Select(photo => photo.FileName));
        Assert.Empty(LocalLibrary.List(Path.Combine(folder, "gone"), recursive: true));
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void The_world_map_data_loads()
    {
        // Every point of France's outline must fall between 0 and the map width, which shows the
        // shapes are already in map coordinates.
        Assert.True(WorldAtlas.Countries.Count > 150);
        var france = WorldAtlas.Countries.Single(country => country.Name == "France");
        Assert.NotNull(france.Label);
        Assert.All(france.Shape.Figures, figure => Assert.All(figure, point =>
            Assert.InRange(point.X, 0, WorldAtlas.Width)));
        Assert.Empty(WorldAtlas.States);

        // Europe, most important places only.
        var places = WorldAtlas.PlacesIn(-10, 30, 35, 60, 1).Select(city => city.Name).ToList();
        Assert.Contains("London", places);
        Assert.Contains("Paris", places);
        Assert.DoesNotContain("Tokyo", places);
        // Tokyo exists with rank 0, so its absence above comes from the area bounds rather than
        // from a missing entry.
        Assert.Contains(WorldAtlas.Cities, city => city.Name == "Tokyo" && city.Rank == 0);
    }
}
