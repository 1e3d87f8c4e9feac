/*
 * Supplies the country list and the region lists for request forms, and checks region and
 * postal-code input. Only the United States, Canada and Australia have region lists.
 * NormalizeRegion maps a typed code or full name to the list's code, and IsListedRegion accepts
 * codes only, so values must be normalised before they are checked. Postal codes get a strict
 * pattern for the United States and Canada and a loose shape check elsewhere.
 */
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;

namespace DALRIRIO.Licensing;

public sealed class RegionOption
{
    public RegionOption(string code, string name)
    {
        Code = code;
        Name = name;
    }

    public string Code { get; }
    public string Name { get; }

    /// <summary>
    /// Shows only the name when code and name are equal, otherwise for example "Alabama (AL)".
    /// </summary>
    public string Label => Code == Name ? Name : $"{Name} ({Code})";
}

public static class PostalRegions
{
    /// <summary>
    /// This constant also selects the US region list and the US postal pattern.
    /// </summary>
    public const string DefaultCountry = "United States";

    public static IReadOnlyList<string> Countries { get; } = new ReadOnlyCollection<string>(new[]
    {
        "United States", "Canada", "United Kingdom", "Australia", "Mexico",
        "Germany", "France", "Ireland", "Italy", "Spain", "Netherlands",
        "Belgium", "Switzerland", "Austria", "Sweden", "Norway", "Denmark",
        "Finland", "Portugal", "Poland", "New Zealand", "Japan", "India",
        "Brazil", "Argentina", "South Africa", "Singapore", "Other",
    });

    private static readonly RegionOption[] UsStates = new[]
    {
        new RegionOption("AL", "Alabama"), new RegionOption("AK", "Alaska"),
        new RegionOption("AZ", "Arizona"), new RegionOption("AR", "Arkansas"),
        new RegionOption("CA", "California"), new RegionOption("CO", "Colorado"),
        new RegionOption("CT", "Connecticut"), new RegionOption("DE", "Delaware"),
        new RegionOption("DC", "District of Columbia"), new RegionOption("FL", "Florida"),
        new RegionOption("GA", "Georgia"), new RegionOption("HI", "Hawaii"),
        new RegionOption("ID", "Idaho"), new RegionOption("IL", "Illinois"),
        new RegionOption("IN", "Indiana"), new RegionOption("IA", "Iowa"),
        new RegionOption("KS", "Kansas"), new RegionOption("KY", "Kentucky"),
        new RegionOption("LA", "Louisiana"), new RegionOption("ME", "Maine"),
        new RegionOption("MD", "Maryland"), new RegionOption("MA", "Massachusetts"),
        new RegionOption("MI", "Michigan"), new RegionOption("MN", "Minnesota"),
        new RegionOption("MS", "Mississippi"), new RegionOption("MO", "Missouri"),
        new RegionOption("MT", "Montana"), new RegionOption("NE", "Nebraska"),
        new RegionOption("NV", "Nevada"), new RegionOption("NH", "New Hampshire"),
        new RegionOption("NJ", "New Jersey"), new RegionOption("NM", "New Mexico"),
        new RegionOption("NY", "New York"), new RegionOption("NC", "North Carolina"),
        new RegionOption("ND", "North Dakota"), new RegionOption("OH", "Ohio"),
        new RegionOption("OK", "Oklahoma"), new RegionOption("OR", "Oregon"),
        new RegionOption("PA", "Pennsylvania"), new RegionOption("RI", "Rhode Island"),
        new RegionOption("SC", "South Carolina"), new RegionOption("SD", "South Dakota"),
        new RegionOption("TN", "Tennessee"), new RegionOption("TX", "Texas"),
        new RegionOption("UT", "Utah"), new RegionOption("VT", "Vermont"),
        new RegionOption("VA", "Virginia"), new RegionOption("WA", "Washington"),
        new RegionOption("WV", "West Virginia"), new RegionOption("WI", "Wisconsin"),
        new RegionOption("WY", "Wyoming"),
    };

    private static readonly RegionOption[] CanadianProvinces = new[]
    {
        new RegionOption("AB", "Alberta"), new RegionOption("BC", "British Columbia"),
        new RegionOption("MB", "Manitoba"), new RegionOption("NB", "New Brunswick"),
        new RegionOption("NL", "Newfoundland and Labrador"), new RegionOption("NS", "Nova Scotia"),
        new RegionOption("NT", "Northwest Territories"), new RegionOption("NU", "Nunavut"),
        new RegionOption("ON", "Ontario"), new RegionOption("PE", "Prince Edward Island"),
        new RegionOption("QC", "Quebec"), new RegionOption("SK", "Saskatchewan"),
        new RegionOption("YT", "Yukon"),
    };

    /// <summary>
    /// NT and WA also occur in other lists, but every lookup is scoped to one country's list, so
    /// they do not collide.
    /// </summary>
    private static readonly RegionOption[] AustralianStates = new[]
    {
        new RegionOption("ACT", "Australian Capital Territory"), new RegionOption("NSW", "New South Wales"),
        new RegionOption("NT", "Northern Territory"), new RegionOption("QLD", "Queensland"),
        new RegionOption("SA", "South Australia"), new RegionOption("TAS", "Tasmania"),
        new RegionOption("VIC", "Victoria"), new RegionOption("WA", "Western Australia"),
    };

    /// <summary>
    /// Matches the country name exactly and case-sensitively, unlike IsValidPostalCode; any other
    /// country, null included, gets an empty list.
    /// </summary>
    public static IReadOnlyList<RegionOption> RegionsFor(string? country) => country switch
    {
        DefaultCountry => UsStates,
        "Canada" => CanadianProvinces,
        "Australia" => AustralianStates,
        _ => Array.Empty<RegionOption>(),
    };

    public static bool HasRegionList(string? country) => RegionsFor(country).Count > 0;

    /// <summary>
    /// Trims the input and returns the code of the first region whose code or name matches,
    /// ignoring case. For example, " texas " becomes "TX" for the United States. Unmatched input,
    /// or input for a country without a list, comes back trimmed but otherwise unchanged, and blank
    /// input becomes empty.
    /// </summary>
    public static string NormalizeRegion(string? country, string? value)
    {
        var raw = (value ?? string.Empty).Trim();
        if (raw.Length == 0)
            return string.Empty;

        foreach (var region in RegionsFor(country))
        {
            if (string.Equals(region.Code, raw, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(region.Name, raw, StringComparison.OrdinalIgnoreCase))
            {
                return region.Code;
            }
        }

        return raw;
    }

    /// <summary>
    /// Compares codes only, so "Texas" is rejected while "tx" is accepted, and a country without a
    /// list rejects everything.
    /// </summary>
    public static bool IsListedRegion(string? country, string? value)
    {
        var text = (value ?? string.Empty).Trim();
        return RegionsFor(country).Any(region =>
            string.Equals(region.Code, text, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsValidPostalCode(string? country, string? value)
    {
        // Blank input always fails. Any other country, null included, falls to the generic check:
        // 3 to 12 letters, digits, spaces or dashes, starting and ending with a letter or digit.
        // So AB1 2CD passes and AB fails.
        var code = (value ?? string.Empty).Trim();
        if (code.Length == 0)
            return false;

        // Five digits with an optional dash and four more digits, so 12345 and 12345-6789 pass but
        // 1234 fails.
        if (string.Equals(country, DefaultCountry, StringComparison.OrdinalIgnoreCase))
            return Regex.IsMatch(code, @"^\d{5}(?:-\d{4})?$");

        // Each letter position allows only certain letters, with an optional space or dash in the
        // middle. A1B 2C3, a1b-2c3 and A1B2C3 pass, while a leading D fails.
        if (string.Equals(country, "Canada", StringComparison.OrdinalIgnoreCase))
            return Regex.IsMatch(code, @"^[ABCEGHJ-NPRSTVXY]\d[ABCEGHJ-NPRSTV-Z][ -]?\d[ABCEGHJ-NPRSTV-Z]\d$", RegexOptions.IgnoreCase);

        // Broad, defensive fallback for other countries (postcodes, codes, etc.).
        return Regex.IsMatch(code, @"^[A-Za-z0-9][A-Za-z0-9 -]{1,10}[A-Za-z0-9]$");
    }
}
