/*
 * Checks GermanHolidays: EasterSunday against known dates, and For returning holidays that differ
 * by region code. Easter Sunday is in BB but not BE, Fronleichnam is in BY but not HH, and Buß-
 * und Bettag is in SN. Every entry from Events must have a title.
 */
using DateRail.Core.Holidays;

namespace DateRail.Tests.Core;

public class HolidaysTests
{
    [Theory]
    [InlineData(2024, 3, 31)]
    [InlineData(2025, 4, 20)]
    [InlineData(2019, 4, 21)]
    public void EasterSundayOfKnownYears(int year, int month, int day)
        => Assert.Equal(new DateOnly(year, month, day), GermanHolidays.EasterSunday(year));

    [Fact]
    public void RegionsHaveTheirOwnDays()
    {
        var bb = GermanHolidays.For(2025, "BB");
        Assert.Contains((new DateOnly(2025, 4, 20), "Ostersonntag"), bb);
        Assert.DoesNotContain(GermanHolidays.For(2025, "BE"), h => h.Name == "Ostersonntag");
        Assert.Contains(GermanHolidays.For(2025, "BY"), h => h.Name == "Fronleichnam");
        Assert.DoesNotContain(GermanHolidays.For(2025, "HH"), h => h.Name == "Fronleichnam");
        Assert.Contains((new DateOnly(2025, 11, 19), "Buß- und Bettag"), GermanHolidays.For(2025, "SN"));
        Assert.All(GermanHolidays.Events(2025, 2025, "BB"), e => Assert.NotEqual("", e.Title));
    }
}
