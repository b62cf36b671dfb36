/*
 * String helpers for comparing, joining, quoting, case conversion and GUID parsing, and for
 * formatting sizes and durations for display. The methods mostly stand alone. EnsureQuote and
 * QuoteDBString go through QuoteString, EnsureTraillingSlash goes through EnsureTraillingString,
 * and the one-argument ToString goes through the two-argument form.
 */
using System;
using System.Globalization;

namespace Daldevel.Utils
{
	public static class StringUtils
	{
		/// <summary>
		/// Two nulls count as equal, because string.Compare ranks null equal to null.
		/// </summary>
		public static bool AreCaseInsensitiveEquals(string value1, string value2)
		{
			return string.Compare(value1, value2, StringComparison.InvariantCultureIgnoreCase) == 0;
		}

		/// <summary>
		/// The spacer goes before every element after the first, null or not, and a null element
		/// adds nothing of its own. For example, {"a", null, "c"} with "," gives "a,,c". A null
		/// array gives an empty string.
		/// </summary>
		public static string Concat(Array strings, string spacer)
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

			if (strings != null)
			{
				for (int i = 0; i < strings.Length; i++)
				{
					if (strings.GetValue(i) == null)
					{
						stringBuilder.Append(i == 0 ? string.Empty : spacer);
					}
					else
					{
						stringBuilder.Append(i == 0 ? string.Empty : spacer);
						stringBuilder.Append(strings.GetValue(i).ToString());
					}
				}
			}

			return stringBuilder.ToString();
		}

		public static string EnsureQuote(string sessionName)
		{
			if (string.IsNullOrEmpty(sessionName))
			{
				return sessionName;
			}

			// A lone "\"" both starts and ends with a quote, so it is returned unchanged.
			if (sessionName.StartsWith("\"") && sessionName.EndsWith("\""))
			{
				return sessionName;
			}

			return QuoteString(sessionName);
		}

		public static string EnsureTraillingSlash(string str)
		{
			return EnsureTraillingString(str, "\\");
		}

		public static string EnsureTraillingString(string str, string trail)
		{
			if (string.IsNullOrEmpty(str))
			{
				return str;
			}

			if (str.EndsWith(trail))
			{
				return str;
			}

			return str + trail;
		}

		/// <summary>
		/// 1536 gives "1.5 KB" and 5000000 gives "4.8 MB" (4.77 rounded to one decimal); from 1 GB
		/// up, three decimals are used. The invariant culture keeps the point as the decimal
		/// separator.
		/// </summary>
		public static string FormatByteToString(Int64 size)
		{
			string sizeString;

			if (size < 1024)
			{
				sizeString = size == 0 ? "0" : size.ToString();
				return sizeString + " Bytes";
			}

			if (size < 1024 * 1024)
			{
				sizeString = (((double)size) / 1024).ToString("f1", CultureInfo.InvariantCulture);
				return sizeString + " KB";
			}

			if (size < 1024 * 1024 * 1024)
			{
				sizeString = (((double)size) / (1024 * 1024)).ToString("f1", CultureInfo.InvariantCulture);
				return sizeString + " MB";
			}

			sizeString = (((double)size) / (1024 * 1024 * 1024)).ToString("f3", CultureInfo.InvariantCulture);
			return sizeString + " GB";
		}

		/// <summary>
		/// Only the days, hours, minutes and seconds components are used, and zero parts are left
		/// out. For example, 1 day, 2 hours, 0 minutes and 5 seconds gives "1 day 2 hours 5
		/// secondes". Spans under one second, and negative spans, give an empty string.
		/// </summary>
		public static string FormatTimeSpan(TimeSpan timeSpan)
		{
			string days;

			if (timeSpan.Days > 1)
			{
				days = timeSpan.Days + " days ";
			}
			else if (timeSpan.Days > 0)
			{
				days = "1 day ";
			}
			else
			{
				days = string.Empty;
			}

			string hours;

			if (timeSpan.Hours > 1)
			{
				hours = timeSpan.Hours + " hours ";
			}
			else if (timeSpan.Hours > 0)
			{
				hours = "1 hour ";
			}
			else
			{
				hours = string.Empty;
			}

			string minutes;

			if (timeSpan.Minutes > 1)
			{
				minutes = timeSpan.Minutes + " minutes ";
			}
			else if (timeSpan.Minutes > 0)
			{
				minutes = "1 minute ";
			}
			else
			{
				minutes = string.Empty;
			}

			string seconds;

			if (timeSpan.Seconds > 1)
			{
				seconds = timeSpan.Seconds + " secondes ";
			}
			else if (timeSpan.Seconds > 0)
			{
				seconds = "1 seconde ";
			}
			else
			{
				seconds = string.Empty;
			}

			return (days + hours + minutes + seconds).TrimEnd();
		}

		/// <summary>
		/// Any exception from the Guid constructor, including the one thrown for null, yields
		/// false.
		/// </summary>
		public static bool IsGuid(string value)
		{
			try
			{
				new Guid(value);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Comparison uses the current culture and ignores case; list must not be null.
		/// </summary>
		public static bool IsInList(string[] list, string value)
		{
			foreach (string str in list)
			{
				if (string.Compare(str, value, StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					return true;
				}
			}

			return false;
		}

		public static string NullToEmpty(string str)
		{
			if (str == null)
			{
				return string.Empty;
			}

			return str;
		}

		public static string QuoteDBString(string str)
		{
			return QuoteString(str, "'");
		}

		/// <summary>
		/// The quote is added at both ends, and quotes inside str are left as they are.
		/// </summary>
		public static string QuoteString(string str, string quote)
		{
			return quote + str + quote;
		}

		public static string QuoteString(string str)
		{
			return QuoteString(str, "\"");
		}

		/// <summary>
		/// One leading and one trailing quote are removed independently, so "\"abc" gives "abc" and
		/// "\"" gives "".
		/// </summary>
		public static string RemoveQuotes(string str)
		{
			if (string.IsNullOrEmpty(str))
			{
				return str;
			}

			if (str.StartsWith("\""))
			{
				str = str.Substring(1, str.Length - 1);
			}

			if (str.EndsWith("\""))
			{
				str = str.Substring(0, str.Length - 1);
			}

			return str;
		}

		public static Guid ToGuid(string guid)
		{
			if (string.IsNullOrEmpty(guid))
			{
				return Guid.Empty;
			}

			// A non-empty string that is not a GUID throws FormatException.
			return new Guid(guid);
		}

		public static string ToPascalCase(string str)
		{
			if (string.IsNullOrEmpty(str))
			{
				return str;
			}

			// Lowering first matters because ToTitleCase leaves all-capital words unchanged:
			// "HELLO world" gives "Hello World", with the spaces kept.
			str = str.ToLowerInvariant();
			return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(str);
		}

		public static string ToSentenceCase(string str)
		{
			if (string.IsNullOrEmpty(str))
			{
				return str;
			}

			// The first character is upper-cased and the rest lower-cased in the current culture,
			// so "hELLO World" gives "Hello world".
			return str.Substring(0, 1).ToUpper() + str.Substring(1, str.Length - 1).ToLower();
		}

		/// <summary>
		/// Puts suffix between elements but not after the last: {"a","b","c"} with ", " gives "a,
		/// b, c". A single element is returned as it is, even when it is null.
		/// </summary>
		public static string ToString(string[] strings, string suffix)
		{
			if (strings == null)
			{
				return null;
			}

			if (strings.Length == 0)
			{
				return string.Empty;
			}

			if (strings.Length == 1)
			{
				return strings[0];
			}

			int count = 0;
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

			foreach (string str in strings)
			{
				stringBuilder.Append(str);
				count++;

				if (count < strings.Length)
				{
					stringBuilder.Append(suffix);
				}
			}

			return stringBuilder.ToString();
		}

		public static string ToString(string[] strings)
		{
			return ToString(strings, Environment.NewLine);
		}
	}
}
