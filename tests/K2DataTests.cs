/*
 * Tests the K2 and UP data code against the harness: settings merging, token refusal, recipient
 * gathering, the counting of the services check, and company loading and decryption. xUnit builds
 * a new instance for each test. The constructor's Reset therefore gives every test an empty log
 * and mailbox and fresh databases.
 */
using System;
using System.IO;
using System.Linq;
using K2Data;
using UPData;
using Xunit;

namespace UPNotifyHandlerAPI.Tests
{
	public class K2DataTests
	{
		private readonly K2ServiceLog m_Log;
		private readonly K2SettingsAPI m_Settings;

		public K2DataTests()
		{
			Harness.Reset();
			this.m_Log = new K2ServiceLog(Harness.Log, TestService.Name);
			this.m_Settings = K2SettingsAPI.Load(Path.Combine(Harness.Root, "samples/K2_Server/appsettings.json"), null, false, this.m_Log);
		}

		/// <summary>
		/// Start moves NextRun ahead, so the wait succeeds only after the handler has stopped the
		/// timer (NextRun back at MinValue) and OnTick is false again. A tick still running after
		/// 20 seconds fails the assertion.
		/// </summary>
		private static void Tick(K2ServiceAction action)
		{
			action.Start(false);
			Assert.True(Harness.WaitFor(() => action.OnTick == false && action.NextRun == DateTime.MinValue));
		}

		[Fact]
		public void SettingsLayTheCustomFileOverTheMainOne()
		{
			string strMain = Path.Combine(Harness.Settings("K2_Server", x => { }), "appsettings.json");
			// The custom file drops K2_Server and keeps only a host under email, so the merge must
			// keep the main file's port 2525 and user.
			string strCustom = Path.Combine(Harness.Settings("K2_Server", x => { x.Remove("K2_Server"); x["email"] = Newtonsoft.Json.Linq.JObject.Parse("{\"host\":\"mail.example.com\"}"); }), "appsettings.json");

			K2SettingsAPI settings = K2SettingsAPI.Load(strMain, strCustom, true, this.m_Log);
			Assert.Equal("mail.example.com", settings.email.host);
			Assert.Equal(2525, settings.email.port);
			Assert.Equal("k2admin", settings.K2_Server.user);

			// A missing main file throws inside Load, and the logged text starts with the class,
			// the method and the exception type.
			Assert.Null(K2SettingsAPI.Load(strMain + ".missing", strCustom, true, this.m_Log));
			Assert.Contains(Harness.Messages(), x => x.StartsWith("K2SettingsAPI.Load: System.IO.FileNotFoundException"));
		}

		[Fact]
		public void TokenIsRefusedForAWrongPassword()
		{
			string token;
			// The harness K2 server answers 401 for this password, so Refresh logs the status and
			// full url and leaves the token empty.
			Assert.False(K2Token.Refresh(new K2_Server() { url = this.m_Settings.K2_Server.url, user = "k2admin", password = "wrong" }, out token, this.m_Log));
			Assert.Equal("", token);
			Assert.Contains(Harness.Messages(), x => x == "K2Token.Refresh: API call not completed: 401 Unauthorized (http://127.0.0.1:5080/api/token).");
		}

		[Fact]
		public void SendGathersTheRecipientsAndSendsNothingWithoutOne()
		{
			// To gives a, b and c; Cc gives d and e; Bcc gives f. The sink's X-RcptTo header lists
			// all six envelope recipients.
			string result = this.m_Settings.email.Send(new string[] { null, "a@example.com;b@example.com", "", "c@example.com" }, new string[] { "d@example.com, e@example.com", null }, new string[] { null, "f@example.com" }, null, null, null, "Hello", "Body", this.m_Log).Result;
			Assert.NotEqual("", result);
			string mail = Harness.Mails().Single();
			Assert.Contains("To: a@example.com, b@example.com, c@example.com", mail);
			Assert.Contains("Cc: d@example.com, e@example.com", mail);
			Assert.Contains("X-RcptTo: a@example.com, b@example.com, c@example.com, d@example.com, e@example.com, f@example.com", mail);

			// These lists hold only null and blank entries, so no second mail is sent and the
			// warning is logged.
			Assert.Equal("", this.m_Settings.email.Send(new string[] { null, " " }, null, new string[] { null }, null, null, null, "Nobody", "Body", this.m_Log).Result);
			Assert.Single(Harness.Mails());
			Assert.Contains(Harness.Messages(), x => x == "K2EMail.Send: Mail \"Nobody\" not sent: no recipient.");
		}

		[Fact]
		public void CheckAlertsOnceWhenTheServerAndTheCompanionStayDown()
		{
			// Nothing listens on port 5089, so every token request fails, and the companion
			// service has no lock file. The threshold is 2 failing checks and the interval is 50
			// ms.
			K2CheckServiceAction action = new K2CheckServiceAction(new K2_Server() { url = "http://127.0.0.1:5089/" }, "UPCheckTest", "UPCompanionTest", 2, this.m_Settings.email, 50, this.m_Log, null, false);
			Tick(action);
			// After one failing tick, the count is still below the threshold of 2, so no mail is
			// expected yet.
			Assert.Empty(Harness.Mails());
			Tick(action);
			Tick(action);

			// Three failing ticks must give exactly one alert, naming both causes. The companion
			// message is logged on each of the three ticks.
			string mail = Harness.Mails().Single();
			Assert.Contains("Subject: UPCheckTest: services check failed 2 times in a row", mail);
			Assert.Contains("X-RcptTo: admin@example.com", mail);
			Assert.Contains("The K2 server http://127.0.0.1:5089/ grants no token.", mail);
			Assert.Contains("The service UPCompanionTest is not running.", mail);
			Assert.Equal(3, Harness.Messages().Count(x => x == "K2CheckServiceAction.OnElapsed: The service UPCompanionTest is not running."));
		}

		[Fact]
		public void CheckCountStartsAgainAfterAPassingTick()
		{
			// Here the token server answers, so only the companion's state decides each tick:
			// down, up, then down.
			K2CheckServiceAction action = new K2CheckServiceAction(this.m_Settings.K2_Server, "UPCheckTest", "UPCompanionTest", 2, this.m_Settings.email, 50, this.m_Log, null, false);
			Tick(action);
			Harness.Running("UPCompanionTest", true);
			Tick(action);
			Harness.Running("UPCompanionTest", false);
			Tick(action);

			// The passing middle tick starts the count again, so two failures never come in a row
			// and no alert is sent. Only the two failing ticks log.
			Assert.Empty(Harness.Mails());
			Assert.Equal(2, Harness.Messages().Count(x => x.StartsWith("K2CheckServiceAction.OnElapsed:")));
		}
	}

	public class UPDataTests
	{
		[Fact]
		public void CompaniesLoadAsAskedAndDecryptOnlyWithTheToken()
		{
			// This class has no constructor, so the test resets the harness itself.
			Harness.Reset();
			K2ServiceLog log = new K2ServiceLog(Harness.Log, TestService.Name);
			UPSettingsAPI settings = UPSettingsAPI.Load(Path.Combine(Harness.Root, "samples/UP_OnLine/appsettings.json"), null, false, log);

			// Concatenating a null connection adds nothing, so names alone show the connections
			// were left out. OLD appears only when disabled companies are included.
			Assert.Equal(new string[] { "ACME", "BETA", "OLD" }, UPCompany.Load(settings.UP_OnLine, true, false, log).Select(x => x.company + x.connection));
			UPCompany[] companies = UPCompany.Load(settings.UP_OnLine, false, true, log).ToArray();
			Assert.Equal(new string[] { "ACME", "BETA" }, companies.Select(x => x.company));

			UPCompany.Decrypt(companies[0], "sample-token", log);
			Assert.Equal("Data Source=acme.db", companies[0].connection);
			// The wrong token hashes to a different key, so decryption throws. The connection is
			// cleared, and NewSQLConnection then returns null with a warning.
			UPCompany.Decrypt(companies[1], "wrong-token", log);
			Assert.Null(companies[1].connection);
			Assert.Null(companies[1].NewSQLConnection(log));
			Assert.Contains(Harness.Messages(), x => x.StartsWith("BETA - UPCompany.Decrypt: System.Security.Cryptography.CryptographicException"));
			Assert.Contains(Harness.Messages(), x => x == "BETA - UPCompany.NewSQLConnection: The company has no usable connection.");
		}
	}
}
