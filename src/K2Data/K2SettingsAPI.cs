/*
 * Reads settings from a JSON file, optionally merged with a second file, into typed objects, and
 * sends mail with the mail settings. Load parses the main file, merges the custom file into it,
 * and maps the result by name onto the public fields of T. Any failure is logged and gives null.
 * Send builds one message from address lists, the sender and the SMTP settings, and reports the
 * outcome as a text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace K2Data
{
	/// <summary>
	/// The K2 server's settings: the main JSON file with the custom file laid over it.
	/// </summary>
	public class K2SettingsAPI
	{
		public K2_Server K2_Server;
		public K2EMail email;

		public static K2SettingsAPI Load(string mainFile, string customFile, bool standard, K2ServiceLog log)
		{
			return Load<K2SettingsAPI>(mainFile, customFile, log);
		}

		/// <summary>
		/// Reads mainFile and lays customFile over it when that exists and is another file; null,
		/// and logged, when the files can't be read.
		/// </summary>
		public static T Load<T>(string mainFile, string customFile, K2ServiceLog log) where T : class
		{
			try
			{
				JObject objSettings = JObject.Parse(File.ReadAllText(mainFile));
				// Comparing full paths keeps a custom path that names the main file, even through
				// another relative path, from being merged onto itself.
				if (String.IsNullOrWhiteSpace(customFile) == false && Path.GetFullPath(customFile) != Path.GetFullPath(mainFile) && File.Exists(customFile))
				{
					// Objects merge property by property and the custom values win. An array in
					// the custom file replaces the main array whole, so a custom list of two
					// companies leaves two, not the main ones plus two.
					objSettings.Merge(JObject.Parse(File.ReadAllText(customFile)), new JsonMergeSettings() { MergeArrayHandling = MergeArrayHandling.Replace });
				}
				// Fields with no matching JSON property keep their defaults.
				return objSettings.ToObject<T>();
			}
			catch (Exception ex)
			{
				K2ServiceLog.LogException(log, null, typeof(T).Name, "Load", ex);
				return null;
			}
		}
	}

	public class K2_Server
	{
		public string url;
		public string user;
		public string password;
	}

	public class K2EMail
	{
		public string host;
		public int? port;
		public bool? ssl;
		public string user;
		public string password;
		public string from;
		public string to;

		private static void AddAddresses(MailAddressCollection addresses, string[] entries)
		{
			// An entry may hold several addresses separated by ';' or ','.
			foreach (string item in (entries ?? new string[0]).Where(x => String.IsNullOrWhiteSpace(x) == false).SelectMany(x => x.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)).Where(x => String.IsNullOrWhiteSpace(x) == false))
			{
				addresses.Add(item.Trim());
			}
		}

		/// <summary>
		/// Sends one mail; returns a short text when it was sent, else String.Empty (logged).
		/// </summary>
		public async Task<string> Send(string[] to, string[] cc, string[] bcc, string[] attachments, string from, string replyTo, string subject, string body, K2ServiceLog log)
		{
			try
			{
				using (MailMessage objMessage = new MailMessage())
				{
					// A sender given for this mail wins over the configured one.
					objMessage.From = new MailAddress(String.IsNullOrWhiteSpace(from) == false ? from : this.from);
					AddAddresses(objMessage.To, to);
					AddAddresses(objMessage.CC, cc);
					AddAddresses(objMessage.Bcc, bcc);
					// All three lists are counted, so a mail with only Bcc recipients is still
					// sent. With none, no SMTP connection is made.
					if (objMessage.To.Count + objMessage.CC.Count + objMessage.Bcc.Count == 0)
					{
						K2ServiceLog.LogWarning(log, null, "K2EMail", "Send", K2Translate.noRecipient(subject));
						return String.Empty;
					}
					if (String.IsNullOrWhiteSpace(replyTo) == false)
					{
						objMessage.ReplyToList.Add(replyTo);
					}
					// Each attachment opens the named file, and it is released when the message is
					// disposed.
					foreach (string item in (attachments ?? new string[0]).Where(x => String.IsNullOrWhiteSpace(x) == false))
					{
						objMessage.Attachments.Add(new Attachment(item));
					}
					objMessage.Subject = subject;
					objMessage.Body = body;

					// Without settings, the port is 25 and SSL is off. Credentials are set only
					// when a user is configured.
					using (SmtpClient objClient = new SmtpClient(this.host, this.port ?? 25))
					{
						objClient.EnableSsl = this.ssl ?? false;
						if (String.IsNullOrWhiteSpace(this.user) == false)
						{
							objClient.Credentials = new NetworkCredential(this.user, this.password);
						}
						await objClient.SendMailAsync(objMessage).ConfigureAwait(false);
					}
					// For example, three To, two Cc and one Bcc address give a count of 6.
					return K2Translate.mailSent(subject, objMessage.To.Count + objMessage.CC.Count + objMessage.Bcc.Count);
				}
			}
			catch (Exception ex)
			{
				K2ServiceLog.LogException(log, null, "K2EMail", "Send", ex);
				return String.Empty;
			}
		}
	}
}
