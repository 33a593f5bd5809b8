/*
 * Builds the log and mail texts of the K2 services with String.Format, so dates and numbers take
 * the current culture's format.
 */
using System;

namespace K2Data
{
	/// <summary>
	/// The K2 texts, formatted in the current culture.
	/// </summary>
	public static class K2Translate
	{
		public static string svcStarting(string name, bool canShutdown, bool canPowerEvent, bool canSessionChange)
		{
			// Each flag prints as True or False, as in "(shutdown: True, power events: False,
			// ...)".
			return String.Format("Service {0} starting (shutdown: {1}, power events: {2}, session changes: {3}).", name, canShutdown, canPowerEvent, canSessionChange);
		}

		public static string svcStopping(string name)
		{
			return String.Format("Service {0} stopping.", name);
		}

		public static string svcPausing(string name)
		{
			return String.Format("Service {0} pausing.", name);
		}

		public static string svcResuming(string name)
		{
			return String.Format("Service {0} resuming.", name);
		}

		public static string serviceTick()
		{
			return "Timer tick.";
		}

		public static string onServiceTick()
		{
			return "The service timer is working.";
		}

		public static string nextServiceTick(DateTime nextRun)
		{
			// A NextRun of DateTime.MinValue, which a K2ServiceAction holds before Start and after
			// Stop, prints as the first day of year 1.
			return String.Format("Next service timer tick: {0}.", nextRun);
		}

		public static string timerSeconds(int run, int first)
		{
			return String.Format("Service timer: every {0} seconds, the first after {1} seconds.", run, first);
		}

		/// <summary>
		/// The flag only picks the case of the initial letter.
		/// </summary>
		public static string unknown(bool capital)
		{
			return (capital == true ? "Unknown" : "unknown");
		}

		public static string apiNotCompleted(int statusCode, string reason, string url)
		{
			// For example, 401, "Unauthorized" and a url give "API call not completed: 401
			// Unauthorized (url).".
			return String.Format("API call not completed: {0} {1} ({2}).", statusCode, reason, url);
		}

		public static string noRecipient(string subject)
		{
			return String.Format("Mail \"{0}\" not sent: no recipient.", subject);
		}

		public static string mailSent(string subject, int recipients)
		{
			return String.Format("Mail \"{0}\" sent to {1} recipients.", subject, recipients);
		}

		public static string checkTick()
		{
			return "Checking the services.";
		}

		public static string serverNotAvailable(string url)
		{
			return String.Format("The K2 server {0} grants no token.", url);
		}

		public static string serviceNotRunning(string name)
		{
			return String.Format("The service {0} is not running.", name);
		}

		public static string checkAlert(string name, int checks)
		{
			// Unlike the other texts, this one has no closing full stop. The tests match it
			// exactly as a mail subject.
			return String.Format("{0}: services check failed {1} times in a row", name, checks);
		}
	}
}
