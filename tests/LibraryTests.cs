/*
 * Tests the plain .NET helpers of the workflow tools, without SharePoint or a directory: the
 * working-day calendar and its holiday rules, null-aware comparers, FDF text generation, and
 * string helpers for query strings, URL fields, dictionaries and file names. Each test builds its
 * own objects, so no state passes between tests. The assembly attribute below turns off parallel
 * runs for every test class in the assembly, including the SharePoint and directory ones that swap
 * Console.Out and write static settings. Expected values were worked out by hand from the calendar
 * of the years used.
 */
using System;
using System.Collections.Generic;
using WorkflowTools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class CalendarTests
    {
        /// <summary>
        /// Seven false entries, one per weekday, so no day counts as a workday.
        /// </summary>
        static readonly bool[] NoWorkday = new bool[7];
        /// <summary>
        /// Taken from a default Calendar, which treats Saturday as off and Monday as a workday, as
        /// the first test checks. The field shares that calendar's array instance.
        /// </summary>
        static readonly bool[] MondayToFriday = new Calendar().Workdays;

        [Fact]
        public void WorkDaysFollowTheWeekAndNoWorkdayLeavesTheDate()
        {
            Calendar calendar = new Calendar();
            // This date is a Saturday; AddDays(2) is the following Monday, which is where
            // MakeWorkDay moves it.
            DateTime saturday = new DateTime(2015, 1, 3);
            Assert.False(calendar.IsWorkDay(saturday));
            Assert.True(calendar.IsWorkDay(saturday.AddDays(2)));
            Assert.Equal(new DateTime(2015, 1, 5), calendar.MakeWorkDay(saturday));
            // With no workday in the week there is nowhere to move to, and MakeWorkDay returns the
            // date unchanged.
            Assert.Equal(saturday, calendar.MakeWorkDay(saturday, NoWorkday));
        }

        [Fact]
        public void HolidaysShiftOffWeekendsAndNeverShareADay()
        {
            // 2015: 4 July is a Saturday; Christmas Eve and Day (Thu, Fri) with New Year's Eve (Thu).
            Calendar calendar = new Calendar(2015, 2015, Calendar.USHolidays.IndependenceDay | Calendar.USHolidays.ChristmasEve
                | Calendar.USHolidays.ChristmasDay | Calendar.USHolidays.ThanksGiving | Calendar.USHolidays.ThanksGivingDayAfter, MondayToFriday);
            // Independence Day falls on a Saturday here and is observed on Monday the 6th.
            Assert.Contains(new DateTime(2015, 7, 6), calendar.Holidays.Keys);
            // Holidays maps each observed date to its name. Thanksgiving is the fourth Thursday,
            // the 26th, so the day after is Friday the 27th.
            Assert.Equal("Thanksgiving Day After", calendar.Holidays[new DateTime(2015, 11, 27)]);
            // Five flags give five entries: adjacent holidays such as Christmas Eve and Day stay
            // separate.
            Assert.Equal(5, calendar.Holidays.Count);

            // Two holidays on one Saturday: the second moves past the first.
            Calendar twice = new Calendar(2016, 2016, Calendar.USHolidays.ChristmasDay | Calendar.USHolidays.ChristmasEve, MondayToFriday);
            // The Saturday holiday moves to Monday the 26th, and the other cannot share that day,
            // so it takes Tuesday the 27th. Assert.Equal on sequences also pins Keys to date
            // order.
            Assert.Equal(new[] { new DateTime(2016, 12, 26), new DateTime(2016, 12, 27) }, twice.Holidays.Keys);

            // Built with only the years, the calendar uses a default holiday set that gives six
            // dates for the year.
            Calendar standard = new Calendar(2015, 2015);
            Assert.Equal(6, standard.Holidays.Count);
            // The 3rd plus three days is Monday the 6th, the observed Independence Day.
            // IsWorkingDay, unlike IsWorkDay, counts holidays, so that weekday is not a working
            // day while Tuesday the 7th is.
            Assert.False(standard.IsWorkingDay(new DateTime(2015, 7, 3).AddDays(3)));
            Assert.True(standard.IsWorkingDay(new DateTime(2015, 7, 7)));

            // Every holiday of the All schedule: Lincoln's Birthday on 12 February, Election Day on the Tuesday after
            // the first Monday of November, Flag Day (a Sunday) and Halloween (a Saturday) moved on.
            Calendar all = new Calendar(2026, 2026, (Calendar.USHolidays)Calendar.HolidaySchedules.All, MondayToFriday);
            Assert.Equal(23, all.Holidays.Count);
            Assert.Equal("Lincoln's Birthday", all.Holidays[new DateTime(2026, 2, 12)]);
            // Groundhog Day falls on a Monday that year, so it keeps its own date.
            Assert.Equal("Groundhog Day", all.Holidays[new DateTime(2026, 2, 2)]);
            Assert.Equal("Flag Day", all.Holidays[new DateTime(2026, 6, 15)]);
            Assert.Equal("Election Day", all.Holidays[new DateTime(2026, 11, 3)]);
            // Halloween's Saturday moves to Monday the 2nd, the day before Election Day, so the
            // two stay on separate dates.
            Assert.Equal("Halloween", all.Holidays[new DateTime(2026, 11, 2)]);
        }

        [Fact]
        public void AddWorkingDaysSkipsWeekendsAndHolidaysAndRefusesZero()
        {
            Calendar calendar = new Calendar(2015, 2015);
            // A Friday plus one working day skips the weekend and lands on the Monday.
            Assert.Equal(new DateTime(2015, 1, 5), calendar.AddWorkingDays(new DateTime(2015, 1, 2), 1));
            // From Thursday the 2nd, day one is Friday the 3rd. The weekend is skipped and Monday
            // the 6th is the observed holiday, so day two is Tuesday the 7th.
            Assert.Equal(new DateTime(2015, 7, 7), calendar.AddWorkingDays(new DateTime(2015, 7, 2), 2));
            // A count of zero throws ArgumentException instead of returning the start date.
            Assert.Throws<ArgumentException>(() => calendar.AddWorkingDays(new DateTime(2015, 7, 2), 0));
        }

        [Fact]
        public void DayOfMonthEasterAndTime()
        {
            // Occurrence 3 is the third Monday: that January's Mondays are the 5th, 12th and 19th.
            Assert.Equal(new DateTime(2015, 1, 19), Calendar.GetDayOfMonth(2015, 1, DayOfWeek.Monday, 3));
            // A negative occurrence counts from the end of the month, so -1 is the last Monday,
            // the 25th of that May.
            Assert.Equal(new DateTime(2015, 5, 25), Calendar.GetDayOfMonth(2015, 5, DayOfWeek.Monday, -1));
            // Occurrence 0 selects no day and throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => Calendar.GetDayOfMonth(2015, 5, DayOfWeek.Monday, 0));
            // The two years put Easter in April and in March, so both month outcomes of the
            // calculation are checked.
            Assert.Equal(new DateTime(2015, 4, 5), Calendar.GetEasterForYear(2015));
            Assert.Equal(new DateTime(2024, 3, 31), Calendar.GetEasterForYear(2024));
            // MakeAtTime keeps the date and replaces the whole time of day, seconds included, with
            // the given hour, minute and second.
            Assert.Equal(new DateTime(2015, 2, 3, 9, 30, 0), Date.MakeAtTime(new DateTime(2015, 2, 3, 17, 1, 2), 9, 30, 0));
        }

        [Fact]
        public void WorkdaysMustHaveSevenEntries()
        {
            Calendar calendar = new Calendar();
            // The setter rejects an array whose length is not seven.
            Assert.Throws<ArgumentException>(() => calendar.Workdays = new bool[6]);
            calendar.Workdays = NoWorkday;
            // The getter returns the very array that was set, not a copy, so later changes to
            // NoWorkday would change this calendar's week.
            Assert.Same(NoWorkday, calendar.Workdays);
        }
    }

    public class CompareTests
    {
        [Fact]
        public void NullsSortLastAndSignsFollowTheValues()
        {
            DateTime now = DateTime.Now;
            // Nulls sort after every value: two nulls compare equal, null against a date is
            // positive, and a date against null is negative.
            Assert.Equal(0, Compare.CompareDates(null, null));
            Assert.True(Compare.CompareDates(null, now) > 0);
            Assert.True(Compare.CompareDates(now, null) < 0);
            Assert.True(Compare.CompareDates(now, now.AddSeconds(1)) < 0);
            Assert.Equal(0, Compare.CompareDates(now, now));
            // Integers and doubles follow the same null-last rule, with only the sign of the
            // result asserted.
            Assert.True(Compare.CompareIntegers(3, 2) > 0);
            Assert.True(Compare.CompareIntegers(null, 2) > 0);
            Assert.Equal(0, Compare.CompareIntegers(2, 2));
            Assert.True(Compare.CompareDoubles(1.5, 2.5) < 0);
            Assert.True(Compare.CompareDoubles(2.5, 1.5) > 0);
            Assert.True(Compare.CompareDoubles(1.5, null) < 0);
        }

        [Fact]
        public void EqualDoublesCompareEqualSoASortWorks()
        {
            // Equal values must give zero, or List.Sort is handed a comparer whose results are not
            // consistent.
            Assert.Equal(0, Compare.CompareDoubles(1.5, 1.5));
            List<double?> values = new List<double?> { 3, null, 1, 3, 2, 1 };
            // Sorts ascending with the null last: {3, null, 1, 3, 2, 1} becomes {1, 1, 2, 3, 3,
            // null}.
            values.Sort((a, b) => Compare.CompareDoubles(a, b));
            Assert.Equal(new double?[] { 1, 1, 2, 3, 3, null }, values);
        }
    }

    public class FdfTests
    {
        [Fact]
        public void DocumentCarriesFileAndValues()
        {
            FDF fdf = new FDF("form.pdf");
            // With no field values set yet, GetFDFContents returns null rather than an empty
            // document.
            Assert.Null(fdf.GetFDFContents());
            fdf.Values["Name"] = "Ann";
            fdf.Values["City"] = "Oslo";
            // The note holds parentheses and a backslash, which must be escaped inside PDF literal
            // strings.
            fdf.Values["Note"] = "(a\\b)";
            // Fields appear in the order they were added, and the file name is written as both F
            // and UF. In the note, each parenthesis and backslash gets a leading backslash.
            Assert.Equal("%FDF-1.2\r\n1 0 obj<</FDF<</F(form.pdf)/UF(form.pdf)/Fields[<</T(Name)/V(Ann)>><</T(City)/V(Oslo)>><</T(Note)/V(\\(a\\\\b\\))>>]>>>>endobj\r\n"
                + "trailer\r\n<</Root 1 0 R>>\r\n%%EOF\r\n", fdf.GetFDFContents());
        }
    }

    public class StringHelperTests
    {
        [Fact]
        public void QueryStringValues()
        {
            const string url = "http://h/a.aspx?x=1&ID=7&y=2";
            // Names at the start, middle and end of the query each resolve to their own value.
            Assert.Equal("1", Utilities.GetQueryStringValue(url, "x"));
            Assert.Equal("7", Utilities.GetQueryStringValue(url, "ID"));
            Assert.Equal("2", Utilities.GetQueryStringValue(url, "y"));
            // A missing name, or a URL with no query at all, gives null.
            Assert.Null(Utilities.GetQueryStringValue(url, "z"));
            Assert.Null(Utilities.GetQueryStringValue("http://h/a.aspx", "x"));
        }

        [Fact]
        public void UrlFieldsDictionariesAndNames()
        {
            // A URL field value has the form "link, description". The link is the text before the
            // comma, and the description keeps the space after it. A value with no comma has no
            // link and is all description.
            Assert.Equal("http://x/y", Utilities.GetLinkFromUrlField("http://x/y, Site"));
            Assert.Null(Utilities.GetLinkFromUrlField("plain"));
            Assert.Equal(" Site", Utilities.GetDescriptionFromUrlField("http://x/y, Site"));
            Assert.Equal("plain", Utilities.GetDescriptionFromUrlField("plain"));

            Dictionary<string, string> dict = new Dictionary<string, string> { { "a&b", "1=2" }, { "c d", "é;#%" } };
            // Keys and values containing '&', '=', a space, ";#", '%' and a non-ASCII letter
            // survive a round trip, and so does an empty dictionary.
            Assert.Equal(dict, Utilities.DeserializeDictionary(Utilities.SerializeDictionary(dict)));
            Assert.Empty(Utilities.DeserializeDictionary(Utilities.SerializeDictionary(new Dictionary<string, string>())));

            // The extension is kept when the name has one: a.txt gives b.txt, while ".cfg" and
            // "a." both give plain b.
            Assert.Equal("b.txt", Utilities.ChangeFileName("a.txt", "b"));
            Assert.Equal("b", Utilities.ChangeFileName(".cfg", "b"));
            Assert.Equal("b", Utilities.ChangeFileName("a.", "b"));
            // BoolAsOn renders true as upper-case ON and false as OFF.
            Assert.Equal("ON", Utilities.BoolAsOn(true));
            Assert.Equal("OFF", Utilities.BoolAsOn(false));
        }
    }
}
