/*
 * Builds the texts the notify service writes to its log and mails, each through String.Format.
 * Dates, durations and numbers therefore follow the current culture.
 */
using System;

namespace UPData
{
	/// <summary>
	/// The UP On-Line texts of the notify service, formatted in the current culture.
	/// </summary>
	public static class UPTranslate
	{
		public static string onCheckServicesTick()
		{
			return "The services check is working.";
		}

		public static string nextCheckServicesTick(DateTime nextRun)
		{
			return String.Format("Next services check: {0}.", nextRun);
		}

		public static string onDBMaintenanceTick()
		{
			return "The database maintenance is working.";
		}

		public static string nextDBMaintenanceTick(DateTime nextRun)
		{
			return String.Format("Next database maintenance: {0}.", nextRun);
		}

		public static string checkTimerMinutes(int minutes)
		{
			// The minutes arrive as int, so a fractional setting must be rounded or cut by the
			// caller.
			return String.Format("Services check timer: every {0} minutes.", minutes);
		}

		public static string maintenanceTimerMinutes(int minutes)
		{
			return String.Format("Database maintenance timer: every {0} minutes.", minutes);
		}

		public static string noCompany()
		{
			return "No company to handle.";
		}

		public static string noConnection()
		{
			return "The company has no usable connection.";
		}

		public static string searchNotify(string company)
		{
			return String.Format("Searching the notifications of {0}.", company);
		}

		public static string sendingNotify(string guid, DateTime? date)
		{
			return String.Format("Sending notification {0} of {1}.", guid, date);
		}

		public static string msSUCCESS(string company, string description)
		{
			// For example, "ACME" and "Export" give "ACME: Export completed". ndSUCCESS and
			// ndFAILURE give just the bare word.
			return String.Format("{0}: {1} completed", company, description);
		}

		public static string ndSUCCESS()
		{
			return "completed";
		}

		public static string msFAILURE(string company, string description)
		{
			return String.Format("{0}: {1} failed", company, description);
		}

		public static string ndFAILURE()
		{
			return "failed";
		}

		public static string msNOTIFY(string company)
		{
			return String.Format("{0}: notification", company);
		}

		public static string mbCompany(string company)
		{
			return String.Format("Company: {0}", company);
		}

		public static string mbNOTIFY(int type, string definition, string user, DateTime date, string guid)
		{
			// The guid is argument {4} but prints first, as in "Notification G of type 3 (D), user
			// U, date.".
			return String.Format("Notification {4} of type {0} ({1}), user {2}, {3}.", type, definition, user, date, guid);
		}

		public static string mbREQUEST(string description, DateTime runat, string user, DateTime date, string guid)
		{
			// As in mbNOTIFY, the guid comes first in the text though it is passed last.
			return String.Format("Request {4}: {0}, to run at {1}, user {2}, {3}.", description, runat, user, date, guid);
		}

		public static string mbTASK(string description, string task, int step)
		{
			// The task name prints before its description.
			return String.Format("Task {1}: {0}, step {2}.", description, task, step);
		}

		public static string mbRESPONSE(DateTime date)
		{
			return String.Format("Response started {0}.", date);
		}

		public static string mbRESPONSEEND(DateTime date, DateTime enddate)
		{
			// The duration is enddate minus date: 10:00:00 to 10:05:30 prints "after 00:05:30". An
			// end before the start gives a negative span.
			return String.Format("Response ended {0}, after {1}.", enddate, enddate - date);
		}

		public static string mbRESPONSERECORDS(int records, int recordsOK, int recordsKO)
		{
			return String.Format("Records: {0}, succeeded: {1}, failed: {2}.", records, recordsOK, recordsKO);
		}

		public static string mbRESPONSEMESSAGE(string message)
		{
			return String.Format("Message: {0}", message);
		}

		public static string mbRESPONSELOG(string log, int errors, int warnings, int messages)
		{
			// The counts form a heading, and the log text follows on its own line after
			// Environment.NewLine.
			return String.Format("Log ({1} errors, {2} warnings, {3} messages):{4}{0}", log, errors, warnings, messages, Environment.NewLine);
		}
	}
}
