/*
 * Reads a build time from a value under a current-user registry key and reports whether 12 × 7 =
 * 84 days after that time still lies in the future. A missing key, a missing value, or any
 * exception such as an unparsable time gives false with a message instead of throwing.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics.CodeAnalysis;

namespace AX.Verifier.Win
{
	[ExcludeFromCodeCoverage]
	internal static class UsagePeriodCheck
	{
		private const int DaysPerWeek = 7;
		private const int UsagePeriodInWeeks = 12;
		public const string Keyname = @"Software\Siemens\AX SDK";
		public const string ValueName = "SdkBuildTime";

		public static (bool result, string message) Check()
		{
			try
			{
				var key = Registry.CurrentUser.OpenSubKey(Keyname);
				if (key == null)
				{
					return (false, "AX SDK usage period could not be checked");
				}

				var value = key.GetValue(ValueName);
				if (value == null)
				{
					return (false, "AX SDK usage period could not be checked");
				}

				var buildTime = DateTime.Parse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture);
				var buildTimePlusUsagePeriod = buildTime.AddDays(UsagePeriodInWeeks * DaysPerWeek);
				// CompareTo above zero means the end of the period is strictly later than now;
				// reaching it exactly counts as outside.
				bool result = buildTimePlusUsagePeriod.CompareTo(DateTime.UtcNow) > 0;
				string message = result ? "AX SDK usage within usage period" : "AX SDK usage outside usage period";
				return (result, message);
			}
			catch (Exception ex)
			{
#pragma warning disable CA1305 // Specify IFormatProvider
#pragma warning disable IDE0079 // Remove unnecessary suppression
				return (false, string.Format("Unexpected exception occured: {0}", ex));
#pragma warning restore IDE0079 // Remove unnecessary suppression
#pragma warning restore CA1305 // Specify IFormatProvider
			}
		}
	}
}
