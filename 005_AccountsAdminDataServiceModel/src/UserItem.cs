/*
 * Represents a logged-in user with name, company, client and login time, and turns the time since
 * login into readable text. TimeOnline subtracts LoginTime from the current local time and passes
 * the span to GetReadableTimespan. That method picks a format string by total seconds and renders
 * it through the nested HMSFormatter, which adds singular or plural unit words.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AccountsAdminDataService.Model
{
    public class UserItem : ModelItemBase
    {
        private string _userName;
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        private string _companyName;
        public string CompanyName
        {
            get { return _companyName; }
            set { _companyName = value; }
        }

        private String _client;
        public String Client
        {
            get { return _client; }
            set { _client = value; }
        }

        /// <summary>
        /// Backs LoginTime despite the field's name.
        /// </summary>
        private DateTime _lastLoggedIn;

        public DateTime LoginTime
        {
            get { return _lastLoggedIn; }
            set { _lastLoggedIn = value; }
        }


        public String TimeOnline
        {
            get
            {
                // Computed afresh on each read, so the text grows over time; LoginTime is compared
                // with local DateTime.Now.
                var time = DateTime.Now.Subtract(LoginTime);
                return GetReadableTimespan(time);
            }
        }

        /// <summary>
        /// Keys sort as 60, 3600, 86400, long.MaxValue. When there is no exact match, BinarySearch
        /// returns the complement of the next larger key's index, so near lands on that key; an
        /// exact hit moves one key on. Seconds are truncated, so 59.9 counts as 59. Examples: 45 s
        /// gives index 0 and "45 Seconds"; 90 s gives index 1 and "1 Minute, 30 Seconds"; 3700 s
        /// gives index 2 and "1 Hour, 1 Minute".
        /// </summary>
        public string GetReadableTimespan(TimeSpan ts)
        {
            // formats and its cutoffs based on totalseconds
            var cutoff = new SortedList<long, string> {
            { 60, "{3:S}" },
            { 60*60, "{2:M}, {3:S}" },
            { 60*60*24, "{1:H}, {2:M}" },
            { long.MaxValue , "{0:D}, {1:H}" }
        };

            // find nearest best match
            var find = cutoff.Keys.ToList().BinarySearch((long)ts.TotalSeconds);
            // negative values indicate a nearest match; an exact cutoff belongs to the next format
            var near = find < 0 ? Math.Abs(find) - 1 : find + 1;
            // use custom formatter to get the string
            return string.Format(
                new HMSFormatter(),
                 cutoff[cutoff.Keys[near]],
                 ts.Days,
                 ts.Hours,
                 ts.Minutes,
                 ts.Seconds);
        }

        // formatter for forms of plural and singular
        public class HMSFormatter : ICustomFormatter, IFormatProvider
        {
            /// <summary>
            /// Unit texts used only by instances from the private constructor; both are null on the
            /// default instance, which expects the S, M, H or D formats.
            /// </summary>
            private string _plural;
            private string _singular;

            // default constructor for the {S:...} format
            public HMSFormatter()
            {
            }

            // other constructo for the other formats
            private HMSFormatter(string plural, string singular)
            {
                this._plural = plural;
                this._singular = singular;
            }

            // IFormatProvider.GetForma
            // Required by IFormatProvider
            public object GetFormat(Type formatType)
            {
                // String.Format asks the provider for an ICustomFormatter; returning this routes
                // every format item to Format below, while other requests get null.
                if (formatType != typeof(ICustomFormatter))
                    return null;
                return this;
            }

            // ICustomFormatter.Format
            // Produces the actual formatted response.
            // Required by ICustomFormatter
            public string Format(string format, object arg, IFormatProvider formatProvider)
            {
                // A null argument goes to plain String.Format with the format text as given.
                if (arg == null)
                    return String.Format(format, arg);
                switch (format)
                {
                    // Each letter re-formats the value with a new instance holding that unit's
                    // texts. The inner "{0}" item arrives with a null format and falls through to
                    // the plural choice below.
                    case "S": return String.Format(new HMSFormatter("{0} Seconds", "{0} Second"), "{0}", arg);
                    case "M": return String.Format(new HMSFormatter("{0} Minutes", "{0} Minute"), "{0}", arg);
                    case "H": return String.Format(new HMSFormatter("{0} Hours", "{0} Hour"), "{0}", arg);
                    case "D": return String.Format(new HMSFormatter("{0} Days", "{0} Day"), "{0}", arg);
                }
                // Only values above 1 take the plural, so 1 gives "1 Hour" and 2 gives "2 Hours".
                // The cast expects an int argument, such as the TimeSpan components passed in.
                return String.Format((int)arg > 1 ? this._plural : this._singular, arg);
            }
        }
    }
}
