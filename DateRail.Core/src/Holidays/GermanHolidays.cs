/*
 * Builds per-region public holiday lists for a year and turns them into read-only all-day calendar
 * events. EasterSunday supplies the anchor date, and every movable feast is an offset from it. For
 * combines that date with fixed dates per region, and Events repeats For for each year of an
 * inclusive range. Austria and Switzerland get their own complete lists. Every other code,
 * including DE or an unknown or lowercase one, takes the German path, where only the nationwide
 * days are unconditional.
 */
namespace DateRail.Core.Holidays;

using DateRail.Core.Model;
using DateRail.Core.Time;

/// <summary>
/// Feiertags-Kalender: Ostersonntag nach Anonymous-Gregorian-Algorithmus, Landes-/Regions-/Einmal-Feiertage.
/// Werden als schreibgeschützte Ereignisse geliefert.
/// </summary>
public static class GermanHolidays
{
    /// <summary>Kalender-ID der eingemischten Feiertage — nicht als Zielkalender beschreibbar.</summary>
    public const string CalendarId = "00000000-0000-4000-8000-00000000f7e1";

    /// <summary>Ostersonntag des Jahres (Anonymous Gregorian, korrigierter Algorithmus).</summary>
    public static DateOnly EasterSunday(int year)
    {
        // Uses integer-only steps; traced for 2024: a=10, b=20, s=24, c=5, d=0, e=1, f=6, g=4,
        // m=6, n=0, o=5 and p=0, so month=123/31=3 and day=123%31+1=31, giving 31 March.
        int a = year % 19, b = year / 100, s = year % 100;
        int c = b / 4, d = b % 4, e = (b + 8) / 25, f = (b - e + 1) / 3;
        int g = (19 * a + b - c - f + 15) % 30;
        int m = s / 4, n = s % 4, o = (32 + 2 * d + 2 * m - g - n) % 7;
        int p = (a + 11 * g + 22 * o) / 451;
        int month = (g + o - 7 * p + 114) / 31;
        int day = (g + o - 7 * p + 114) % 31 + 1;
        return new DateOnly(year, month, day);
    }

    /// <summary>Feiertage eines Jahrs für eine Region (Tag, Name).</summary>
    public static List<(DateOnly Date, string Name)> For(int year, string region)
    {
        var holidays = new List<(DateOnly Date, string Name)>();
        void Add(DateOnly d, string n) => holidays.Add((d, n));
        // Uses an exact, case-sensitive match against the single region code.
        bool In(params string[] rs) => rs.Contains(region);
        var easter = EasterSunday(year);

        // The AT and CH branches return their lists in insertion order, without the sort applied
        // on the German path.
        if (region == "AT")
        {
            Add(new(year, 1, 1), "Neujahr"); Add(new(year, 1, 6), "Heilige Drei Könige");
            Add(easter.AddDays(1), "Ostermontag"); Add(new(year, 5, 1), "Staatsfeiertag");
            Add(easter.AddDays(39), "Christi Himmelfahrt"); Add(easter.AddDays(50), "Pfingstmontag");
            Add(easter.AddDays(60), "Fronleichnam"); Add(new(year, 8, 15), "Mariä Himmelfahrt");
            Add(new(year, 10, 26), "Nationalfeiertag"); Add(new(year, 11, 1), "Allerheiligen");
            Add(new(year, 12, 8), "Mariä Empfängnis"); Add(new(year, 12, 25), "Christtag");
            Add(new(year, 12, 26), "Stefanitag");
            return holidays;
        }
        if (region == "CH")
        {
            Add(new(year, 1, 1), "Neujahr"); Add(easter.AddDays(-2), "Karfreitag");
            Add(easter.AddDays(1), "Ostermontag"); Add(easter.AddDays(39), "Auffahrt");
            Add(easter.AddDays(50), "Pfingstmontag"); Add(new(year, 8, 1), "Bundesfeiertag");
            Add(new(year, 12, 25), "Weihnachten"); Add(new(year, 12, 26), "Stephanstag");
            return holidays;
        }

        Add(new(year, 1, 1), "Neujahr");
        if (In("BW", "BY", "ST")) Add(new(year, 1, 6), "Heilige Drei Könige");
        // && binds tighter than ||, so each state is paired with its own start year.
        if (In("BE") && year >= 2019 || In("MV") && year >= 2023)
            Add(new(year, 3, 8), "Internationaler Frauentag");
        Add(easter.AddDays(-2), "Karfreitag");
        if (In("BB")) Add(easter, "Ostersonntag");
        Add(easter.AddDays(1), "Ostermontag");
        Add(new(year, 5, 1), "Tag der Arbeit");
        Add(easter.AddDays(39), "Christi Himmelfahrt");
        if (In("BB")) Add(easter.AddDays(49), "Pfingstsonntag");
        Add(easter.AddDays(50), "Pfingstmontag");
        if (In("BW", "BY", "HE", "NW", "RP", "SL")) Add(easter.AddDays(60), "Fronleichnam");
        if (In("SL")) Add(new(year, 8, 15), "Mariä Himmelfahrt");
        if (In("TH") && year >= 2019) Add(new(year, 9, 20), "Weltkindertag");
        Add(new(year, 10, 3), "Tag der Deutschen Einheit");
        // The year 2017 adds this day in every region on this path, whatever the code.
        if (In("BB", "MV", "SN", "ST", "TH") || (In("HB", "HH", "NI", "SH") && year >= 2018) || year == 2017)
            Add(new(year, 10, 31), "Reformationstag");
        if (In("BW", "BY", "NW", "RP", "SL")) Add(new(year, 11, 1), "Allerheiligen");
        if (In("SN"))
        {   // Buß- und Bettag: Mittwoch vor dem 23.11.
            // Starting at 22 November and stepping back finds the latest Wednesday in 16–22
            // November; for 2024, Friday the 22nd steps back to Wednesday the 20th.
            DateOnly d = new(year, 11, 22);
            while (d.DayOfWeek != DayOfWeek.Wednesday) d = d.AddDays(-1);
            Add(d, "Buß- und Bettag");
        }
        Add(new(year, 12, 25), "1. Weihnachtstag");
        Add(new(year, 12, 26), "2. Weihnachtstag");
        // The sort is needed because conditional and Easter-based entries are inserted out of date
        // order: with Easter on 22 March, Christi Himmelfahrt falls on 30 April but is added after
        // 1 May.
        holidays.Sort((x, y) => x.Date.CompareTo(y.Date));
        return holidays;
    }

    /// <summary>Schreibgeschützte Feiertags-Ereignisse über die Jahre [fromYear, toYear] einer Region.</summary>
    public static IEnumerable<CalEvent> Events(int fromYear, int toYear, string region)
    {
        // The sequence is produced lazily, so For runs again for each year as it is consumed, and
        // a fromYear greater than toYear yields nothing; EndDate is the following day, and Id
        // combines region and date.
        for (int y = fromYear; y <= toYear; y++)
            foreach (var (date, name) in For(y, region))
                yield return new CalEvent
                {
                    Id = "feiertag-" + region + "-" + Tz.FormatDate(date),
                    CalendarId = CalendarId,
                    Title = name, AllDay = true,
                    StartDate = Tz.FormatDate(date), EndDate = Tz.FormatDate(date.AddDays(1)),
                    Busy = false, Access = "read"
                };
    }

    /// <summary>Regionsschlüssel mit deutscher Bezeichnung.</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> Regions =
    [
        ("DE", "Deutschland (bundesweit)"), ("BW", "Baden-Württemberg"), ("BY", "Bayern"),
        ("BE", "Berlin"), ("BB", "Brandenburg"), ("HB", "Bremen"), ("HH", "Hamburg"),
        ("HE", "Hessen"), ("MV", "Mecklenburg-Vorpommern"), ("NI", "Niedersachsen"),
        ("NW", "Nordrhein-Westfalen"), ("RP", "Rheinland-Pfalz"), ("SL", "Saarland"),
        ("SN", "Sachsen"), ("ST", "Sachsen-Anhalt"), ("SH", "Schleswig-Holstein"),
        ("TH", "Thüringen"), ("AT", "Österreich"), ("CH", "Schweiz"),
    ];
}
