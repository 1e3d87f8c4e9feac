/*
 * Checks a capture time against optional day bounds, comparing calendar days so both ends are
 * inclusive; a window with no bounds accepts every time.
 */
namespace MediaExplorer.Services;

/// <summary>
/// The days being asked about. Either end is optional.
/// </summary>
public readonly record struct CaptureWindow(DateTime? From, DateTime? To)
{
    public static CaptureWindow All => new(null, null);

    public bool HasBounds => From != null || To != null;

    public bool Contains(DateTime captured)
    {
        if (!HasBounds)
        {
            return true;
        }

        // Once any bound is set, years before 1980 fail, even when only To is given.
        if (captured.Year < 1980)
        {
            return false;
        }

        var day = captured.Date;

        if (From is { } from && day < from.Date)
        {
            return false;
        }

        if (To is { } to && day > to.Date)
        {
            return false;
        }

        return true;
    }
}
