using System;

namespace WorkflowTools
{
    public class Compare
    {
        private Compare() { }  // No one should be creating this library

        /// <summary>
        /// Null sorts after any value: (null, value) returns Int32.MaxValue, (value, null) returns
        /// Int32.MinValue, and two nulls are equal. Callers should test only the sign of the
        /// result.
        /// </summary>
        public static int CompareDates(Nullable<DateTime> dt1, Nullable<DateTime> dt2)
        {
            if ((!dt1.HasValue) && (!dt2.HasValue))   // if both are null, they're the same - two empties
                return 0;

            if ((!dt1.HasValue) && (dt2.HasValue))   // if only dt1 is empty, return the largest value
                return Int32.MaxValue;

            if ((dt1.HasValue) && (!dt2.HasValue))   // opposite of above
                return Int32.MinValue;

            DateTime date1 = dt1.Value;
            DateTime date2 = dt2.Value;

            if (date1 == date2)
                return 0;

            TimeSpan difference = date1 - date2;  // Subtract to see if there's a difference
            if (difference.TotalSeconds > 0)
                return 1;  // This one's greater
            else
                return -1;  // This one's lesser
        }

        /// <summary>
        /// Same null ordering as CompareDates.
        /// </summary>
        public static int CompareIntegers(Nullable<int> i1, Nullable<int> i2)
        {
            if ((!i1.HasValue) && (!i2.HasValue))   // if both are null, they're the same - two empties
                return 0;

            if ((!i1.HasValue) && (i2.HasValue))   // if only i1 is empty, return the largest value
                return Int32.MaxValue;

            if ((i1.HasValue) && (!i2.HasValue))   // opposite of above
                return Int32.MinValue;

            int io1 = i1.Value;
            int io2 = i2.Value;

            return io1.CompareTo(io2);
        }

        /// <summary>
        /// Same null ordering as CompareDates.
        /// </summary>
        public static int CompareDoubles(Nullable<double> d1, Nullable<double> d2)
        {
            if ((!d1.HasValue) && (!d2.HasValue))   // if both are null, they're the same - two empties
                return 0;

            if ((!d1.HasValue) && (d2.HasValue))   // if only d1 is empty, return the largest value
                return Int32.MaxValue;

            if ((d1.HasValue) && (!d2.HasValue))   // opposite of above
                return Int32.MinValue;

            double do1 = d1.Value;
            double do2 = d2.Value;

            if (do1 == do2)
                return 0;

            if (do1 > do2)
                return 1;

            return -1;  // This one's lesser
        }
    }
}
