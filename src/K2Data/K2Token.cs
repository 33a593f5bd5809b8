/*
 * Fetches an access token by posting the configured user and password as JSON to api/token and
 * reading back a JSON string. Every failure becomes false with a log entry.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace K2Data
{
	public static class K2Token
	{
		/// <summary>
		/// Asks the K2 server for a token with the settings' user and password; false (logged) on
		/// any failure.
		/// </summary>
		public static bool Refresh(K2_Server settings, out string token, K2ServiceLog log)
		{
			// The token is cleared first, so the caller sees an empty token on every failing path.
			token = String.Empty;
			try
			{
				using (HttpClient objClient = new HttpClient())
				{
					objClient.BaseAddress = new Uri(settings.url);
					var responseTask = objClient.PostAsync("api/token", new StringContent(JsonConvert.SerializeObject(new { user = settings.user, password = settings.password }), Encoding.UTF8, "application/json"));
					responseTask.Wait();
					if (responseTask.Result.IsSuccessStatusCode == false)
					{
						K2ServiceLog.LogAPINotCompleted(log, null, "K2Token", "Refresh", responseTask.Result, objClient.BaseAddress.ToString() + "api/token");
						return false;
					}
					// The body is a quoted JSON string literal. A null or empty one makes the
					// result false.
					token = JsonConvert.DeserializeObject<string>(responseTask.Result.Content.ReadAsStringAsync().Result) ?? String.Empty;
					return String.IsNullOrEmpty(token) == false;
				}
			}
			catch (Exception ex)
			{
				K2ServiceLog.LogException(log, null, "K2Token", "Refresh", ex);
				return false;
			}
		}
	}
}
