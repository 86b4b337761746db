/*
 * Checks the saint calendar shipped with the clock and the city list behind its search and
 * location lookup, both read through static helpers that take a date, a query or coordinates. City
 * search and nearest lookup take a cancellation token and throw once it is cancelled.
 */
using System;
using System.Linq;
using System.Threading;
using ExplorateurPlus;
using Xunit;

public class ClockDataTests
{
    [Fact]
    public void SaintOfADateComesFromTheShippedCalendar()
    {
        Assert.Equal("Ste-Geneviève", SaintCalendar.For(new DateTime(2025, 1, 3)));
        // 29 February has its own name, so leap days are covered.
        Assert.Equal("St-Auguste", SaintCalendar.For(new DateTime(2024, 2, 29)));
        // Several names of one day stand apart with " · ", which the clock's compact form splits.
        Assert.Equal(new[] { "St-Pierre", "St-Paul" }, SaintCalendar.For(new DateTime(2025, 6, 29)).Split('·').Select(name => name.Trim()));
    }

    [Fact]
    public void EveryDayOfALeapYearHasItsNames()
    {
        // Walks all 366 days of 2024 and names the failing day in the message.
        for (var day = new DateTime(2024, 1, 1); day.Year == 2024; day = day.AddDays(1))
            Assert.False(string.IsNullOrWhiteSpace(SaintCalendar.For(day)), day.ToString("MM-dd"));
    }

    [Fact]
    public void CitySearchIgnoresCaseAndAccentsAndListsExactNamesFirst()
    {
        // The query is trimmed and compared without regard to case.
        ClockCity[] found = ClockCities.Search("  lyon ", CancellationToken.None);
        Assert.Equal("Lyon", found[0].Name);
        Assert.Equal("FR", found[0].Country);
        // A label gives the name, then the region and country code in brackets.
        Assert.Equal("Lyon (Auvergne-Rhône-Alpes, FR)", found[0].Label);
        // Accents are ignored, so sao paulo finds São Paulo.
        Assert.Contains(ClockCities.Search("sao paulo", CancellationToken.None), city => city.Name == "São Paulo");
        // A word inside the name ranks before a match in the middle of a word.
        ClockCity[] denis = ClockCities.Search("denis", CancellationToken.None);
        Assert.StartsWith("Saint-Denis", denis[0].Name);
        // A blank query returns nothing.
        Assert.Empty(ClockCities.Search("   ", CancellationToken.None));
    }

    [Fact]
    public void NearestCityIsFoundOnlyWithinReach()
    {
        Assert.Equal("Paris", ClockCities.Nearest(48.86, 2.34, CancellationToken.None).Name);
        // The middle of the South Pacific is far from every listed city.
        Assert.Null(ClockCities.Nearest(-40, -130, CancellationToken.None));
        // A latitude past 90 gives null rather than an exception.
        Assert.Null(ClockCities.Nearest(91, 0, CancellationToken.None));
        Assert.False(ClockCities.Valid(double.NaN, 0));
        // The limits of plus or minus 90 and plus or minus 180 are themselves valid.
        Assert.True(ClockCities.Valid(-90, 180));
        Assert.False(ClockCities.Valid(0, -180.5));
    }

    [Fact]
    public void CancelledSearchStops()
    {
        var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // An already cancelled token stops the search before any result is returned.
        Assert.Throws<OperationCanceledException>(() => ClockCities.Search("a", cancelled.Token));
    }
}
