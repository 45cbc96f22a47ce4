/*
 * Integration tests that seed the site's MariaDB tables directly and then drive the page over
 * HTTP. Each test deletes and re-inserts rows for its own metric IDs with Sql, then calls Post,
 * which copies the hidden form fields from a fresh GET into a postback. Cells reads the rendered
 * grid row for one metric, so index 0 is the name cell and index n is day n of the month.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using MySqlConnector;
using Xunit;

// The page's jobs, through the running site (start.sh) and its database; SiteID 1 as in Web.config.
// Each test works in a month and metrics of its own.
public class PageTests
{
    static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:8080/") };

    /// <summary>
    /// Each call opens and disposes its own connection, so tests share no connection state.
    /// </summary>
    static void Sql(string sql)
    {
        using var db = new MySqlConnection("Server=127.0.0.1;User ID=testgrid;Password=testgrid;Database=TestGrid");
        db.Open();
        new MySqlCommand(sql, db).ExecuteNonQuery();
    }

    // Opens the page, then posts it back with the month field and a button.
    static async Task<string> Post(string monthYear, string button)
    {
        var page = await Http.GetStringAsync("");
        // Hidden inputs are matched only when their attributes come in the order type, name, id,
        // value, and each value is HTML-decoded before it is posted back; ToDictionary throws if
        // two hidden fields share a name.
        var form = Regex.Matches(page, "type=\"hidden\" name=\"(\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        form["dpMonthYear"] = monthYear;
        // In a WebForms postback, the button's name in the form data picks the click handler, so
        // the same text serves for either button.
        form[button] = "Refresh";
        var answer = await Http.PostAsync("Default.aspx", new FormUrlEncodedContent(form));
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        return await answer.Content.ReadAsStringAsync();
    }

    // The cells of the metric's row, as "class:text".
    static string[] Cells(string page, string metricName) =>
        Regex.Matches(Regex.Match(page, $"<tr>\\s*<td>\\d+</td><td[^>]*>{metricName}</td>.*?</tr>", RegexOptions.Singleline).Value,
            "<td(?: title=\"[^\"]*\")? class=\"([^\"]*)\"[^>]*>([^<]*)</td>").Select(m => m.Groups[1].Value + ":" + m.Groups[2].Value.Trim('\u00AD')).ToArray();

    /// <summary>
    /// The invariant culture keeps the month name in English, matching the page heading whatever
    /// the machine's culture.
    /// </summary>
    static string MonthName(DateTime date) => date.ToString("MMMM yyyy", CultureInfo.InvariantCulture);

    [Fact]
    public async Task PageOpensOnTheCurrentMonth()
    {
        var page = await Http.GetStringAsync("");
        // The month field must hold the current month as MM-yyyy, written right before its name
        // attribute.
        Assert.Contains($"value=\"{DateTime.Now:MM-yyyy}\" name=\"dpMonthYear\"", page);
    }

    [Fact]
    public async Task RefreshMarksValuesAgainstMinimumAndMaximum()
    {
        // With a minimum of 5 and a maximum of 10, day 1 (3) falls below the minimum, day 2 (5)
        // equals it, and day 3 (11) exceeds the maximum.
        Sql(@"DELETE FROM Metrics WHERE MetricID = 9101; DELETE FROM DailyMetrics WHERE MetricID = 9101;
            INSERT INTO Metrics VALUES (9101, 1, 1, 'RefreshVisits', 5, 10);
            INSERT INTO DailyMetrics VALUES (1, 9101, '2001-01-01', 3), (1, 9101, '2001-01-02', 5), (1, 9101, '2001-01-03', 11);");
        var page = await Post("01-2001", "btnRefresh");
        Assert.Contains("Daily usage statistics January 2001", page);
        var cells = Cells(page, "RefreshVisits");
        // A value equal to the minimum counts as InBetween, and day 4, which has no DailyMetrics
        // row, shows X as missing data.
        Assert.Equal(["MetricName:RefreshVisits", "LessMinimum:3", "InBetween:5", "MoreMaximum:11", "MissingData:X"], cells[..5]);
        // One name cell plus one cell for each of January's 31 days.
        Assert.Equal(31 + 1, cells.Length);
        Assert.DoesNotContain("<th scope=\"col\">MetricMinimum</th>", page);
    }

    [Fact]
    public async Task RefreshWithoutDataOrMonth()
    {
        Assert.Contains("No results for February 1999", await Post("02-1999", "btnRefresh"));
        // With an empty month field the page falls back to the current month, which may or may not
        // have data, so either heading passes.
        Assert.Matches($"(Daily usage statistics|No results for) {MonthName(DateTime.Now)}", await Post("", "btnRefresh"));
    }

    [Fact]
    public async Task RefreshDataRecalculatesFromTestResults()
    {
        var day = DateTime.Today.AddDays(-1);
        // Yesterday keeps the day in the past; the post names that day's own month, so a
        // first-of-month run still finds it.
        Sql($@"DELETE FROM Metrics WHERE MetricID IN (9301, 9302); DELETE FROM TestResults WHERE MetricID IN (9301, 9302);
            INSERT INTO Metrics VALUES (9301, 1, 1, 'CountedVisits', 1, 100), (9302, 2, 2, 'DistinctBrowsers', 1, 100);
            INSERT INTO TestResults VALUES (1, 9301, '{day:yyyy-MM-dd} 08:00', 'a'), (1, 9301, '{day:yyyy-MM-dd} 09:00', 'a'),
                (1, 9301, '{day:yyyy-MM-dd} 10:00', 'b'), (1, 9302, '{day:yyyy-MM-dd} 08:00', 'x'), (1, 9302, '{day:yyyy-MM-dd} 09:00', 'x'),
                (1, 9302, '{day:yyyy-MM-dd} 10:00', 'y');");
        var page = await Post(day.ToString("MM-yyyy"), "btnRefreshData");
        Assert.Contains("Daily usage statistics " + MonthName(day), page);
        // The recalculated value is 3, one for each of metric 9301's result rows, while metric
        // 9302 gives 2, the distinct values x and y.
        Assert.Equal("InBetween:3", Cells(page, "CountedVisits")[day.Day]);
        Assert.Equal("DrillDown InBetween:2", Cells(page, "DistinctBrowsers")[day.Day]);
    }

    [Fact]
    public async Task MultiValueCellListsTheDaysValues()
    {
        // The cell shows the stored DailyMetrics value of 2, not the three day-5 test results.
        Sql(@"DELETE FROM Metrics WHERE MetricID = 9401; DELETE FROM DailyMetrics WHERE MetricID = 9401; DELETE FROM TestResults WHERE MetricID = 9401;
            INSERT INTO Metrics VALUES (9401, 1, 2, 'Browsers', 1, 5);
            INSERT INTO DailyMetrics VALUES (1, 9401, '2001-03-05', 2);
            INSERT INTO TestResults VALUES (1, 9401, '2001-03-05 10:00', 'Opera'), (1, 9401, '2001-03-05 11:00', 'Firefox'),
                (1, 9401, '2001-03-05 12:00', 'Opera'), (1, 9401, '2001-03-06 10:00', 'Safari');");
        var page = await Post("03-2001", "btnRefresh");
        Assert.Equal("DrillDown InBetween:2", Cells(page, "Browsers")[5]);
        // The title lists Firefox and Opera once each and leaves out Safari, which belongs to day
        // 6.
        Assert.Contains("<td title=\"Firefox; \nOpera; \n\" class=\"DrillDown InBetween\" style=\"color:Blue;text-decoration:underline;\">2</td>", page);
    }
}
