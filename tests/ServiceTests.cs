/*
 * xUnit tests that start a TestService on settings folders built by Harness.Settings, then check
 * what it leaves behind: logged messages, captured mails, rows left in the company databases, K2
 * requests and the event log. The constructor resets the Harness before each test and Dispose
 * stops the service, bounded by a timeout. Each test must call Start, because Start is what stores
 * the service in m_Service for Dispose to stop.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UPNotifyHandlerAPI.Tests
{
	public class ServiceTests : IDisposable
	{
		/// <summary>
		/// Settings in which the service timer fires every second, with the first tick after one
		/// second, so ticks come fast enough for the waits below.
		/// </summary>
		private static readonly string Samples = Harness.Settings("UP_OnLine", x => { x["NotifyHandler"]["serviceseconds"] = 1; x["NotifyHandler"]["firstserviceseconds"] = 1; });
		/// <summary>
		/// Same timers, but the K2 url points to port 5089 on loopback, which the test using it
		/// expects to yield no company on each tick.
		/// </summary>
		private static readonly string K2Down = Harness.Settings("UP_OnLine", x => { x["NotifyHandler"]["serviceseconds"] = 1; x["NotifyHandler"]["firstserviceseconds"] = 1; x["K2_Server"]["url"] = "http://127.0.0.1:5089/"; });
		private static readonly string K2 = Harness.Settings("K2_Server", x => { });
		private TestService m_Service;

		public ServiceTests()
		{
			Harness.Reset();
			Harness.Running(TestService.Name, true);
		}

		public void Dispose()
		{
			Harness.Running(TestService.Name, false);
			// Stop runs on a task so that a hang fails the test after 30 seconds instead of
			// blocking the run.
			Assert.True(Task.Run(() => this.m_Service.Stop()).Wait(30000));
		}

		private TestService Start(string K2ServerFolder, string UPOnLineFolder)
		{
			this.m_Service = new TestService(K2ServerFolder, UPOnLineFolder);
			this.m_Service.Start();
			return this.m_Service;
		}

		[Fact]
		public void StartLogsTimersAndWithoutK2EachTickWarnsOfNoCompany()
		{
			this.Start(K2, K2Down);

			string[] messages = Harness.Messages();
			Assert.Contains(messages, x => x.EndsWith("Initialize: Service timer: every 1 seconds, the first after 1 seconds."));
			Assert.Contains(messages, x => x.EndsWith("Initialize: Services check timer: every 1 minutes."));
			Assert.Contains(messages, x => x.EndsWith("Initialize: Database maintenance timer: every 1 minutes."));
			Assert.Contains(messages, x => x.Contains("OnStart: Service UPNotifyHandlerTest starting"));
			// At least two such warnings prove the timer repeats rather than firing once.
			Assert.True(Harness.WaitFor(() => Harness.Messages().Count(x => x.EndsWith("ServiceTimer_Tick: No company to handle.")) >= 2));
		}

		[Fact]
		public void NotifyTicksMailTheCompaniesInTurnAndDeleteTheRows()
		{
			this.Start(K2, Samples);

			Assert.True(Harness.WaitFor(() => Harness.Mails().Length >= 3));
			// The extra 2.5 seconds gives further ticks time to run, so the count of exactly three
			// proves no mail is sent twice.
			Thread.Sleep(2500);
			string[] mails = Harness.Mails();
			Assert.Equal(3, mails.Length);
			Assert.Contains("Subject: ACME: Invoices import completed", mails[0]);
			Assert.Contains("X-RcptTo: mario@example.com, anna@example.com, office@example.com", mails[0]);
			Assert.Contains("Task IMP01: Import, step 2.", mails[0]);
			Assert.Contains("Records: 120, succeeded: 118, failed: 2.", mails[0]);
			Assert.Contains("Subject: BETA:  completed", mails[1]);
			Assert.Contains("X-RcptTo: branch@example.com, luca@example.com", mails[1]);
			Assert.Contains("Subject: ACME: Orders export failed", mails[2]);
			Assert.Contains("X-RcptTo: anna@example.com, audit@example.com", mails[2]);
			Assert.DoesNotContain("Bcc", mails[2]);
			// ACME keeps only a-1 and BETA keeps no rows.
			Assert.Equal(new string[] { "a-1" }, Harness.Rows("acme.db"));
			Assert.Empty(Harness.Rows("beta.db"));
		}

		[Fact]
		public void AnUnreachableDatabaseIsLoggedAndTheOtherCompaniesGoOn()
		{
			// Overwriting beta.db with plain text makes it fail to open as SQLite, which GetFirst
			// logs as a SqliteException.
			System.IO.File.WriteAllText("beta.db", "not a database");
			this.Start(K2, Samples);

			Assert.True(Harness.WaitFor(() => Harness.Mails().Length >= 2));
			Assert.Contains(Harness.Messages(), x => x.StartsWith("TestService.GetFirst: Mono.Data.Sqlite.SqliteException"));
			Assert.True(Harness.WaitFor(() => Harness.Rows("acme.db").SequenceEqual(new string[] { "a-1" })));
		}

		[Fact]
		public void StopWaitsForTheTickInProgressAndAFailedSendKeepsTheRow()
		{
			// This listener accepts the SMTP connection but never answers, so a send stays stuck
			// in the middle of a tick.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 2526);
			listener.Start();
			Harness.Running(TestService.Name, false);
			this.Start(Harness.Settings("K2_Server", x => x["email"]["port"] = 2526), Samples);
			Task<TcpClient> accepted = listener.AcceptTcpClientAsync();
			Assert.True(accepted.Wait(10000));

			Task stop = Task.Run(() => this.m_Service.Stop());
			// Stop must still be waiting after 2.5 seconds, because the tick is blocked in the
			// send.
			Assert.False(stop.Wait(2500));
			// Closing the connection makes the send fail with an SmtpException, which lets the
			// tick end and Stop complete.
			accepted.Result.Close();
			listener.Stop();
			Assert.True(stop.Wait(10000));

			// After the failed send, all three ACME rows remain.
			Assert.Equal(new string[] { "a-1", "a-2", "a-3" }, Harness.Rows("acme.db"));
			Assert.Contains(Harness.Messages(), x => x.Contains("K2EMail.Send: System.Net.Mail.SmtpException"));
		}

		[Fact]
		public void PauseStopsTheTimersAndContinueReloadsWithAFreshToken()
		{
			this.Start(K2, Samples);
			Assert.True(Harness.WaitFor(() => Harness.Mails().Length >= 1));

			Harness.Running(TestService.Name, false);
			this.m_Service.Pause();
			// The 1.5 second sleep lets a tick already in flight finish before the mails and K2
			// requests are counted.
			Thread.Sleep(1500);
			int mails = Harness.Mails().Length, tokens = Harness.K2Requests.Count;
			Thread.Sleep(2500);
			Assert.Equal(mails, Harness.Mails().Length);

			Harness.Running(TestService.Name, true);
			this.m_Service.Continue();
			// Exactly one more K2 request after Continue is expected.
			Assert.True(Harness.WaitFor(() => Harness.K2Requests.Count == tokens + 1));
			Assert.True(Harness.WaitFor(() => Harness.Mails().Length > mails));
		}

		[Fact]
		public void CustomCommandWritesTheTimersAndOtherEventsAreLogged()
		{
			this.Start(K2, Samples);
			this.m_Service.Command(128);
			this.m_Service.Command(200);
			this.m_Service.Power(PowerBroadcastStatus.Suspend);
			this.m_Service.Shutdown();
			this.m_Service.Session();

			// The last entry of this log must hold the timers status, from the source named after
			// the service plus _interop.
			EventLogEntry status = new EventLog("Resource Kit services").Entries.Cast<EventLogEntry>().Last();
			Assert.Equal(TestService.Name + "_interop", status.Source);
			Assert.Contains("Next service timer tick", status.Message);
			Assert.Contains("Next services check", status.Message);
			Assert.Contains("Next database maintenance", status.Message);
			string[] messages = Harness.Messages();
			Assert.Contains(messages, x => x.EndsWith("OnCustomCommand: Custom command: 200"));
			Assert.Contains(messages, x => x.EndsWith("OnPowerEvent: Power event: Suspend"));
			Assert.Contains(messages, x => x.EndsWith("OnShutdown: Shutdown"));
			Assert.Contains(messages, x => x.Contains("OnSessionChange: Session 0 change"));
		}

		[Fact]
		public void MaintenanceTickPostsEachCompanyAndLogsTheUnknownOne()
		{
			// Adds a GHOST company with an empty connection, and sets the service timer to 600
			// seconds so no notify tick runs during the test.
			this.Start(K2, Harness.Settings("UP_OnLine", x => { ((Newtonsoft.Json.Linq.JArray)x["UP_OnLine"]["companies"]).Add(Newtonsoft.Json.Linq.JObject.Parse("{\"company\":\"GHOST\",\"connection\":\"\"}")); x["NotifyHandler"]["serviceseconds"] = 600; }));

			// The maintenance timer runs once a minute, so this wait gets a longer limit of 90.
			Assert.True(Harness.WaitFor(() => Harness.K2Requests.Count(x => x.Contains("api/Notifies/maintenance")) >= 3, 90));
			Assert.Contains("/UP_OnLine/api/Notifies/maintenance \"ACME\" 200", Harness.K2Requests);
			Assert.Contains("/UP_OnLine/api/Notifies/maintenance \"BETA\" 200", Harness.K2Requests);
			// K2 answers 404 for GHOST, and the service logs that the call was not completed.
			Assert.Contains("/UP_OnLine/api/Notifies/maintenance \"GHOST\" 404", Harness.K2Requests);
			Assert.True(Harness.WaitFor(() => Harness.Messages().Any(x => x.EndsWith("RunDBMaintenance: API call not completed: 404 Not Found (http://127.0.0.1:5080/UP_OnLine/api/Notifies/maintenance)."))));
		}
	}
}
