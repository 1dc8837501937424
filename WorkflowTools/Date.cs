/*
 * Date provides one helper that keeps a DateTime's day and sets a new time of day. Calendar
 * answers business-day questions from a seven-entry weekday mask and a sorted list of holiday
 * dates. The constructors that take a year range fill that list by running GenerateHolidaysForYear
 * once per year with a bit set of USHolidays. Each holiday is found by fixed month and day, by the
 * nth or last weekday of a month through GetDayOfMonth, or from Easter. AddNextDate then pushes it
 * forward onto a workday and past any date already taken. IsWorkingDay, MakeWorkingDay and
 * AddWorkingDays consult both the mask and the list.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using System.Net.Mail;
using System.Linq;
namespace WorkflowTools
{
    public class Date
    {
        /// <summary>
        /// The private constructor leaves only the static helper usable.
        /// </summary>
        private Date() { }

        /// <summary>
        /// Keeps only the year, month and day of dt; hour, minute and second must be in range or
        /// the DateTime constructor throws, and the result's Kind is Unspecified.
        /// </summary>
        public static DateTime MakeAtTime(DateTime dt, int hour, int minute, int second)
        {
            return new DateTime(dt.Year, dt.Month, dt.Day, hour, minute, second);
        }        
    }

    [Serializable]
    public class Calendar
    {
        /// <summary>
        /// Each member is a distinct power of two, so several holidays can be combined with | and
        /// tested one by one with &amp; in GenerateHolidaysForYear.
        /// </summary>
        public enum USHolidays
        {
            NewYearsDay = 1,
            MartinLutherKing = 2,
            GroundhogDay = 4,

            PresidentsDay = 8,
            LincolnsBirthday = 16,
            WashingtonsBirthday = 32,


            StPatricksDay = 64,
            AprilFoolsDay = 128,
            GoodFriday = 256,
            ArmedForcesDay = 512,


            MemorialDay = 1024,

            FlagDay = 2048,
            IndependenceDay = 4096,
            LaborDay = 8192,

            ColumbusDay = 16384,
            VeteransDay = 32768,
            Halloween = 65536,

            ThanksGiving = 131072,
            ThanksGivingDayAfter = 262144,
            ChristmasEve = 524288,

            ChristmasDay = 1048576,
            NewYearsEve = 2097152,
            ElectionDay = 4194304
        }

        /// <summary>
        /// Each schedule is a ready-made combination of USHolidays bits and is cast back to
        /// USHolidays when passed to GenerateHolidays; None selects no bits, so no holidays are
        /// generated.
        /// </summary>
        public enum HolidaySchedules
        {
            None = 0,
            Federal = (int)(Calendar.USHolidays.NewYearsDay

            | Calendar.USHolidays.MartinLutherKing
            | Calendar.USHolidays.PresidentsDay
            | Calendar.USHolidays.ArmedForcesDay

            | Calendar.USHolidays.MemorialDay
            | Calendar.USHolidays.FlagDay
            | Calendar.USHolidays.IndependenceDay
            | Calendar.USHolidays.LaborDay
            | Calendar.USHolidays.ColumbusDay
            | Calendar.USHolidays.VeteransDay

            | Calendar.USHolidays.ThanksGiving
            | Calendar.USHolidays.ChristmasDay
            | Calendar.USHolidays.ElectionDay),

            StandardBusiness = (int)(Calendar.USHolidays.NewYearsDay
            | Calendar.USHolidays.MemorialDay
            | Calendar.USHolidays.IndependenceDay
            | Calendar.USHolidays.LaborDay
            | Calendar.USHolidays.ThanksGiving
            | Calendar.USHolidays.ChristmasDay),

            Bank = (int)(Calendar.USHolidays.NewYearsDay
            | Calendar.USHolidays.MartinLutherKing
            | Calendar.USHolidays.PresidentsDay
            | Calendar.USHolidays.GoodFriday
            | Calendar.USHolidays.MemorialDay
            | Calendar.USHolidays.IndependenceDay
            | Calendar.USHolidays.LaborDay
            | Calendar.USHolidays.ThanksGiving
            | Calendar.USHolidays.ChristmasDay),
            /// <summary>
            /// The union of every USHolidays member.
            /// </summary>
            All = (int)(Calendar.USHolidays.NewYearsDay | Calendar.USHolidays.MartinLutherKing | Calendar.USHolidays.GroundhogDay | Calendar.USHolidays.PresidentsDay | Calendar.USHolidays.LincolnsBirthday | Calendar.USHolidays.WashingtonsBirthday | Calendar.USHolidays.StPatricksDay | Calendar.USHolidays.AprilFoolsDay | Calendar.USHolidays.GoodFriday | Calendar.USHolidays.ArmedForcesDay | Calendar.USHolidays.MemorialDay | Calendar.USHolidays.FlagDay | Calendar.USHolidays.IndependenceDay | Calendar.USHolidays.LaborDay | Calendar.USHolidays.ColumbusDay | Calendar.USHolidays.VeteransDay | Calendar.USHolidays.Halloween | Calendar.USHolidays.ThanksGiving | Calendar.USHolidays.ThanksGivingDayAfter | Calendar.USHolidays.ChristmasEve | Calendar.USHolidays.ChristmasDay | Calendar.USHolidays.NewYearsEve | Calendar.USHolidays.ElectionDay)
        }
        
        /// <summary>
        /// Holiday dates mapped to their names and kept sorted by date; created empty on first read
        /// of Holidays. Dates added through the shorter AddNextDate overloads carry a null name.
        /// </summary>
        protected SortedList<DateTime, string> _holidays;
        /// <summary>
        /// Indexed by (int)DayOfWeek, Sunday = 0 through Saturday = 6; null until the Workdays
        /// getter builds the Monday-to-Friday default.
        /// </summary>
        protected bool[] _workdays = null;

        /// <summary>
        /// Starts with no holidays and the default week; both are created on first use.
        /// </summary>
        public Calendar() { }

        /// <summary>
        /// Generates the StandardBusiness schedule for every year from holidayStartYear to
        /// holdayEndYear inclusive, shifting each date onto a Monday-to-Friday workday; an end year
        /// below the start year generates nothing.
        /// </summary>
        public Calendar(int holidayStartYear, int holdayEndYear)
        {
            GenerateHolidays(holidayStartYear, holdayEndYear, (USHolidays)HolidaySchedules.StandardBusiness, Holidays, Workdays);
        }

        /// <summary>
        /// Stores workDays before generating, so a non-null mask both places the holidays and
        /// answers later IsWorkDay calls. A null mask leaves holiday dates where they fall, because
        /// MakeWorkDay returns them unchanged, and Workdays later falls back to Monday to Friday.
        /// </summary>
        public Calendar(int holidayStartYear, int holidayEndYear, USHolidays holidays, bool[] workDays)
        {
            _workdays = workDays;
            GenerateHolidays(holidayStartYear, holidayEndYear, holidays, Holidays, workDays);
        }

        public bool[] Workdays 
        {
            get
            {
                // The default mask is created once and stored, so changes made to the returned
                // array affect this calendar.
                if (_workdays == null)
                {
                    _workdays = new bool[7];
                     _workdays[(int)DayOfWeek.Sunday] =  false;
                     _workdays[(int) DayOfWeek.Monday] = true;
                     _workdays[(int) DayOfWeek.Tuesday] = true;
                     _workdays[(int) DayOfWeek.Wednesday] = true;
                     _workdays[(int) DayOfWeek.Thursday] = true;
                     _workdays[(int) DayOfWeek.Friday] = true;
                     _workdays[(int) DayOfWeek.Saturday] = false;
                }
                return _workdays;
            }
            set
            {
                // Only the length is checked; an array with every entry false is accepted, and
                // MakeWorkDay then leaves dates unchanged.
                if (value.Length != 7)
                    throw new ArgumentException("The array must have 7 elements");

                _workdays = value;
            }
        }

        /// <summary>
        /// Setting this replaces the list entirely, so IsWorkingDay consults whatever list was last
        /// assigned or generated.
        /// </summary>
        public SortedList<DateTime, string> Holidays
        {
            get
            {
                if (_holidays == null)
                {
                    _holidays = new SortedList<DateTime, string>();
                }
                return _holidays;
            }
            set
            {
                _holidays = value;
            }
        }

        public bool IsWorkDay(DateTime date)
        {
            return IsWorkDay(date, Workdays);
        }

        /// <summary>
        /// Looks only at the weekday mask, not at holidays; workdays must have entries for indexes
        /// 0 to 6.
        /// </summary>
        public bool IsWorkDay(DateTime date, bool[] workdays)
        {
            return workdays[(int)date.DayOfWeek];
        }

        public DateTime MakeWorkDay(DateTime date)
        {
            return MakeWorkDay(date, Workdays);
        }

        /// <summary>
        /// Moves date forward one day at a time until its weekday is marked as a workday, keeping
        /// the time of day; a date already on a workday is returned as is. For example, with the
        /// default week a Saturday moves to the following Monday.
        /// </summary>
        public DateTime MakeWorkDay(DateTime date, bool[] workdays)
        {
            // The loop below can only end if a seven-entry array has at least one true entry, so
            // every other mask returns date unchanged.
            if (workdays == null 
                || workdays.Length != 7
                ||
                (
                    !workdays[(int)DayOfWeek.Sunday]
                    && !workdays[(int)DayOfWeek.Monday]
                    && !workdays[(int)DayOfWeek.Tuesday]
                    && !workdays[(int)DayOfWeek.Wednesday]
                    && !workdays[(int)DayOfWeek.Thursday]
                    && !workdays[(int)DayOfWeek.Friday]
                    && !workdays[(int)DayOfWeek.Saturday]
                )
                )
            {
                return date;
            }

            while(!IsWorkDay(date, workdays))
            {
                date = date.AddDays(1.0);
            }
            return date;
        }


        /// <summary>
        /// A working day is a workday that is not a holiday key. The key match is exact, so only a
        /// date at midnight, as every generated holiday is, can match a holiday.
        /// </summary>
        public bool IsWorkingDay(DateTime date)
        {
            if (IsWorkDay(date) && !Holidays.Keys.Contains<DateTime>(date))
                return true;

            return false;
        }

        /// <summary>
        /// Unlike MakeWorkDay, this also steps past holiday dates; a date that is already a working
        /// day comes back unchanged.
        /// </summary>
        public DateTime MakeWorkingDay(DateTime date)
        {
            while (!IsWorkingDay(date))
            {
                date = date.AddDays(1.0);
            }

            return date;
        }

        /// <summary>
        /// Counts forward the given number of working days: each step moves at least one day, then
        /// on to the next working day. For example, from a Friday with one day under the default
        /// week, Saturday is not a working day, so the result is the Monday, or the Tuesday if that
        /// Monday is a holiday.
        /// </summary>
        public DateTime AddWorkingDays(DateTime date, int days)
        {
            if (!(days >= 1)) throw new ArgumentException("Negative and 0 days are not supported");
            for (int i = days; i > 0; i--)
            {
                date = MakeWorkingDay(date.AddDays(1.0));
            }
            return date;
        }

        /// <summary>
        /// Both shorter overloads end in the four-argument version, using the current Workdays mask
        /// and a null name.
        /// </summary>
        protected void AddNextDate(SortedList<DateTime, string> dates, DateTime dateToAdd)
        {
            AddNextDate(dates, dateToAdd, true);
        }

        protected void AddNextDate(SortedList<DateTime, string> dates, DateTime dateToAdd, bool makeWorkDays)
        {
            AddNextDate(dates, dateToAdd, Workdays, null);
        }

        /// <summary>
        /// Places dateToAdd on a workday and, while another holiday already holds that date, keeps
        /// stepping to the next free workday, so SortedList.Add never meets a duplicate key. For
        /// example, with the default week a Sunday holiday moves to Monday, and a second holiday
        /// landing on that Monday moves to Tuesday.
        /// </summary>
        protected void AddNextDate(SortedList<DateTime, string> dates, DateTime dateToAdd, bool[] workDays, string name)
        {
            dateToAdd = MakeWorkDay(dateToAdd, workDays);
            string existing;
            while (dates.TryGetValue(dateToAdd, out existing))
            {
                dateToAdd = MakeWorkDay(dateToAdd.AddDays(1.0), workDays);
            }
            dates.Add(dateToAdd, name);
        }

        /// <summary>
        /// Runs GenerateHolidaysForYear for each year from startYear to endYear inclusive and adds
        /// into dates in place; dates already present, from earlier years or earlier calls, push
        /// later ones forward.
        /// </summary>
        protected void GenerateHolidays(int startYear,
                  int endYear,
                  USHolidays holidays,
                  SortedList<DateTime, string> dates,
                  bool[] workDays)
        {
            for (int currentYear = startYear; currentYear <= endYear; currentYear++)
            {
                GenerateHolidaysForYear(currentYear, (int) holidays, dates, workDays);
            }
        }

        /// <summary>
        /// Checks the bits in a fixed order, and that order settles collisions: a holiday added
        /// earlier keeps its date, and a later one that shifts onto the same day moves on.
        /// Fixed-date holidays are built from their month and day; moving ones come from
        /// GetDayOfMonth or Easter.
        /// </summary>
        protected void GenerateHolidaysForYear(int year,
              int holidays,
             SortedList<DateTime, string> dates,
                  bool[] workDays)
        {
            if ((holidays & (int) USHolidays.NewYearsDay) != 0)
            {
                AddNextDate(dates, new DateTime(year, 1, 1), workDays, "New Years Day");
            }
            if ((holidays & (int) USHolidays.MartinLutherKing) != 0)
            {
                AddNextDate(dates, GetDayOfMonth(year, 1, DayOfWeek.Monday, 3), workDays, "Martin Luther King Day");
            }
            if ((holidays & (int) USHolidays.PresidentsDay) != 0)
            {
                AddNextDate(dates, GetDayOfMonth(year, 2, DayOfWeek.Monday, 3), workDays, "President's Day");
            }
            if ((holidays & (int) USHolidays.ArmedForcesDay) != 0)
            {
                AddNextDate(dates, GetDayOfMonth(year, 5, DayOfWeek.Saturday, 3), workDays, "Armed Forces Day");
            }
            if ((holidays & (int) USHolidays.GoodFriday) != 0)
            {
                // Good Friday is two days before the Easter Sunday that GetEasterForYear returns.
                AddNextDate(dates, GetEasterForYear(year).AddDays(-2.0), workDays, "Good Friday");
            }
            if ((holidays & (int) USHolidays.MemorialDay) != 0)
            {
                // An instance of -1 selects the last Monday of May.
                AddNextDate(dates, GetDayOfMonth(year, 5, DayOfWeek.Monday, -1), workDays, "Memorial Day");
            }
            if ((holidays & (int) USHolidays.IndependenceDay) != 0)
            {
                AddNextDate(dates, new DateTime(year, 7, 4), workDays, "Independence Day");
            }
            if ((holidays & (int) USHolidays.LaborDay) != 0)
            {
                AddNextDate(dates, GetDayOfMonth(year, 9, DayOfWeek.Monday, 1), workDays, "Labor Day");
            }
            if ((holidays & (int) USHolidays.ColumbusDay) != 0)
            {
                AddNextDate(dates, GetDayOfMonth(year, 10, DayOfWeek.Monday, 2), workDays, "Columbus Day");
            }
            if ((holidays & (int) USHolidays.VeteransDay) != 0)
            {
                AddNextDate(dates, new DateTime(year, 11, 11), workDays, "Veterans Day");
            }

            // Computed once, so Thanksgiving and the day after both start from the unshifted
            // fourth Thursday; the day after is counted from that Thursday, not from wherever
            // Thanksgiving was moved.
            DateTime thanks = GetDayOfMonth(year, 11, DayOfWeek.Thursday, 4);

            if ((holidays & (int) USHolidays.ThanksGiving) != 0)
            {
                AddNextDate(dates, thanks, workDays, "Thanksgiving Day");
            }

            if ((holidays & (int) USHolidays.ThanksGivingDayAfter) != 0)
            {
                AddNextDate(dates, thanks.AddDays(1.0), workDays, "Thanksgiving Day After");
            }
            if ((holidays & (int) USHolidays.ChristmasEve) != 0)
            {
                AddNextDate(dates, new DateTime(year, 12, 24), workDays, "Christmas Eve");
            }
            if ((holidays & (int) USHolidays.ChristmasDay) != 0)
            {
                AddNextDate(dates, new DateTime(year, 12, 25), workDays, "Christmas Day");
            }
            if ((holidays & (int) USHolidays.NewYearsEve) != 0)
            {
                AddNextDate(dates, new DateTime(year, 12, 31), workDays, "New Years Eve");
            }
            if ((holidays & (int) USHolidays.LincolnsBirthday) != 0)
            {
                AddNextDate(dates, new DateTime(year, 2, 12), workDays, "Lincoln's Birthday");
            }
            if ((holidays & (int) USHolidays.WashingtonsBirthday) != 0)
            {
                AddNextDate(dates, new DateTime(year, 2, 22), workDays, "Washington's Birthday");
            }
            if ((holidays & (int) USHolidays.StPatricksDay) != 0)
            {
                AddNextDate(dates, new DateTime(year, 3, 17), workDays, "St. Patricks Day");
            }
            if ((holidays & (int) USHolidays.AprilFoolsDay) != 0)
            {
                AddNextDate(dates, new DateTime(year, 4, 1), workDays, "April Fools Day");
            }
            if ((holidays & (int) USHolidays.ElectionDay) != 0)
            {
                // The Tuesday after the first Monday of November.
                AddNextDate(dates, GetDayOfMonth(year, 11, DayOfWeek.Monday, 1).AddDays(1.0), workDays, "Election Day");
            }
            if ((holidays & (int) USHolidays.GroundhogDay) != 0)
            {
                AddNextDate(dates, new DateTime(year, 2, 2), workDays, "Groundhog Day");
            }
            if ((holidays & (int) USHolidays.FlagDay) != 0)
            {
                AddNextDate(dates, new DateTime(year, 6, 14), workDays, "Flag Day");
            }
            if ((holidays & (int) USHolidays.Halloween) != 0)
            {
                AddNextDate(dates, new DateTime(year, 10, 31), workDays, "Halloween");
            }
        }

        /// <summary>
        /// Returns the date of the instance-th dow in the month, or the last one when instance is
        /// -1; zero and other negative values throw NotSupportedException.
        /// </summary>
        public static DateTime GetDayOfMonth(int Year, int Month, DayOfWeek dow, int instance)
        {
            int dom;
            if (instance > 0)
            {
                // The search starts at day 1, 8, 15, 22 or 29, the first day of the instance-th
                // week.
                int start = 1 + (instance - 1) * 7;
                DateTime dt = new DateTime(Year, Month, start);
                // Adds the days from start's weekday forward to dow. For example, if the 22nd is a
                // Friday (5) and dow is Thursday (4), the offset is (7 + 4 - 5) % 7 = 6, so dom is
                // 28. A start or dom past the month's end makes the DateTime constructor throw.
                dom = start + (7 + ((int)dow - (int)dt.DayOfWeek)) % 7;
            }
            else if (instance == -1)
            {
                // The first of the next month minus one day gives this month's last day, whatever
                // its length.
                DateTime dt = new DateTime(Year, Month, 1);
                dt = dt.AddMonths(1);
                DateTime lastDay = dt.AddDays(-1.0);
                // Steps back from the last day to the nearest dow. For example, if the 31st is a
                // Friday (5) and dow is Monday (1), the step is (7 + 5 - 1) % 7 = 4, giving the
                // 27th.
                dom = lastDay.Day - (7 + ((int)lastDay.DayOfWeek - (int)dow)) % 7;
            }
            else
            {
                throw new NotSupportedException("Valid range is 1-5 and -1");
            }
            return new DateTime(Year, Month, dom);
        }

        /// <summary>
        /// Computes the Easter Sunday date with integer arithmetic on the century g and the year
        /// modulo 19, c. A trace with g = 20, c = 10 and year % 100 = 24: k = 2 + 202 - 110 = 94,
        /// so k % 30 = 4 and i = 25; then j = 6, l = 0, n = (24 + 6) % 7 = 2 and m = (20 - 6 - 0 -
        /// 2) % 7 + 1 = 6, which gives day 31 in March.
        /// </summary>
        public static DateTime GetEasterForYear(int year)
        {
            int day, month;

            int g = year / 100;
            int c = year % 19;
            int k = (g - 15) / 2 + 202 - 11 * c;

            switch (g)
            {
                case 21:
                case 24:
                case 25:
                case 27:
                case 28:
                case 29:
                case 30:
                case 31:
                case 32:
                case 34:
                case 35:
                case 38:
                    k = k - 1;
                    break;
                case 33:
                case 36:
                case 37:
                case 39:
                case 40:
                    k = k - 2;
                    break;
            }


            k = k % 30;
            int i = k + 21;
            if (k == 29)
                i -= 1;
            if ((k == 28) && (c > 10))
                i -= 1;

            int j = (i - 19) % 7;
            int l = (40 - g) % 4;
            if (l == 3)
                l += 1;
            if (l > 1)
                l += 1;
            k = year % 100;
            int n = (k + k / 4) % 7;
            int m = (20 - j - l - n) % 7 + 1;

            // m is between 1 and 7 and i starts at 21, so day counts from the start of March;
            // values above 31 roll over into April, so the month is always March or April.
            day = i + m;

            if (day > 31)
            {
                day -= 31;
                month = 4;
            }
            else
            {
                month = 3;
            }

            return new DateTime(year, month, day);
        }
    }
}
