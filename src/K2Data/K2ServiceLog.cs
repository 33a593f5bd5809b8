/*
 * Writes the service's entries to one event log under one source, creating the source when it is
 * missing. The static helpers take the log as a parameter, so a caller without a log passes null
 * and nothing is written. Each entry reads "Class.Method: message", with "Company - " in front
 * when a company is given.
 */
using System;
using System.Diagnostics;
using System.Net.Http;

namespace K2Data
{
	/// <summary>
	/// Writes the service's entries to an event log through one source. A null log writes nothing.
	/// </summary>
	public class K2ServiceLog
	{
		private readonly EventLog m_EventLog;

		public K2ServiceLog(string logName, string source)
		{
			// The source must be registered with its log before entries can be written under it,
			// so it is created only when it does not exist yet.
			if (EventLog.SourceExists(source) == false)
			{
				EventLog.CreateEventSource(source, logName);
			}
			this.m_EventLog = new EventLog(logName);
			this.m_EventLog.Source = source;
		}

		private static void Write(K2ServiceLog log, string company, string className, string method, string message, EventLogEntryType type)
		{
			if (log != null)
			{
				// For example, company "BETA" gives "BETA - UPCompany.Decrypt: ...", while a null
				// or blank company gives just "K2Token.Refresh: ...".
				log.m_EventLog.WriteEntry((String.IsNullOrWhiteSpace(company) == false ? company + " - " : "") + className + "." + method + ": " + message, type);
			}
		}

		public static void LogInformation(K2ServiceLog log, string company, string className, string method, string message)
		{
			Write(log, company, className, method, message, EventLogEntryType.Information);
		}

		public static void LogWarning(K2ServiceLog log, string company, string className, string method, string message)
		{
			Write(log, company, className, method, message, EventLogEntryType.Warning);
		}

		public static void LogException(K2ServiceLog log, string company, string className, string method, Exception ex)
		{
			// ex.ToString() starts with the exception's type name, which the tests match on, and
			// goes on with the message and stack trace.
			Write(log, company, className, method, ex.ToString(), EventLogEntryType.Error);
		}

		public static void LogAPINotCompleted(K2ServiceLog log, string company, string className, string method, HttpResponseMessage response, string url)
		{
			// The status code is cast to int, so the entry shows the number, such as 401, before
			// the reason phrase.
			Write(log, company, className, method, K2Translate.apiNotCompleted((int)response.StatusCode, response.ReasonPhrase, url), EventLogEntryType.Warning);
		}
	}
}
