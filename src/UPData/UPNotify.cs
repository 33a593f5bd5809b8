/*
 * Reads notification rows of UP_OnLine_Notify. A shared column list serves the queries, and a
 * constructor maps one reader row, turning four JSON text columns into nested objects.
 */
using System;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace UPData
{
	/// <summary>
	/// A row of UP_OnLine_Notify; its four JSON columns are read into eMail, Parameters, Request and
	/// Response.
	/// </summary>
	public class UPNotify
	{
		/// <summary>
		/// The constructor does not read this from the row, so it stays null there.
		/// </summary>
		public string company;
		public int? type;
		public string user;
		public DateTime? date;
		public string guid;
		public UPNotifyEMail eMail;
		public UPNotifyParameters Parameters;
		public UPNotifyRequest Request;
		public UPNotifyResponse Response;

		/// <summary>
		/// The select list and FROM of the table aliased N, ending in a space before WHERE.
		/// </summary>
		public static string GetSqlFields()
		{
			// The list holds no SELECT, so the caller puts that, with any TOP n, in front. The
			// trailing space lets WHERE or ORDER BY follow directly.
			return "N.[NotifyGUID],N.[NotifyUser],N.[NotifyDate],N.[NotifyType],N.[NotifyEMail],N.[NotifyParameters],N.[NotifyRequest],N.[NotifyResponse] FROM [UP_OnLine_Notify] N ";
		}

		public UPNotify(SqlDataReader reader)
		{
			this.guid = reader["NotifyGUID"] as string;
			this.user = reader["NotifyUser"] as string;
			// Any value that is not a boxed DateTime, DBNull included, gives null.
			this.date = reader["NotifyDate"] as DateTime?;
			// Convert.ToInt32 accepts any numeric type the provider returns, not just int.
			this.type = (reader["NotifyType"] is DBNull ? null : (int?)Convert.ToInt32(reader["NotifyType"]));
			this.eMail = Read<UPNotifyEMail>(reader["NotifyEMail"]);
			this.Parameters = Read<UPNotifyParameters>(reader["NotifyParameters"]);
			this.Request = Read<UPNotifyRequest>(reader["NotifyRequest"]);
			this.Response = Read<UPNotifyResponse>(reader["NotifyResponse"]);
		}

		private static T Read<T>(object value) where T : class
		{
			// DBNull, a non-string value or a blank text gives null. Malformed JSON throws out of
			// the constructor.
			return (String.IsNullOrWhiteSpace(value as string) == false ? JsonConvert.DeserializeObject<T>((string)value) : null);
		}
	}

	public class UPNotifyEMail
	{
		public string to;
		public string cc;
		public string bcc;
	}

	/// <summary>
	/// Holds four recipient sets, each with its own to, cc and bcc texts.
	/// </summary>
	public class UPNotifyParameters
	{
		public UPNotifyEMail eMail;
		public UPNotifyEMail eMailBranch;
		public UPNotifyEMail eMailWorker;
		public UPNotifyEMail eMailBranchWorker;
	}

	public class UPNotifyRequest
	{
		public string guid;
		public string user;
		public DateTime? date;
		public string description;
		public DateTime? runat;
		public UPNotifyTask Task;
	}

	public class UPNotifyTask
	{
		public string task;
		public string description;
		public int? step;
	}

	public class UPNotifyResponse
	{
		public DateTime? date;
		public DateTime? enddate;
		public int? records;
		public int? recordsOK;
		public int? recordsKO;
		public string message;
		public string log;
		public int? logerrors;
		public int? logwarnings;
		public int? logmessages;
	}
}
