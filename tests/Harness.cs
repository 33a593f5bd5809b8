/*
 * Sets up what the tests run against: a local K2 token server and an SMTP sink as child Python
 * processes, an event log kept in files, and a work folder per test process. Reset returns the
 * log, mails and sample databases to their start state before a test. The other helpers read
 * results back, write edited settings, mark a service as running through its lock file, and poll
 * against a deadline. TestService exposes the service's protected handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UPNotifyHandlerAPI.Tests
{
	/// <summary>
	/// Runs the K2 stand-in and the SMTP sink for the whole test run, with the event log in files.
	/// </summary>
	public static class Harness
	{
		public const string Log = "SpeedUP On-Line services";
		/// <summary>
		/// Four levels up from the test output folder is the folder that holds samples.
		/// </summary>
		public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../"));
		/// <summary>
		/// The process id keeps concurrent test runs from sharing files.
		/// </summary>
		public static readonly string Work = Path.Combine(Path.GetTempPath(), "UPNotifyHandler.Tests." + Process.GetCurrentProcess().Id);
		public static readonly List<string> K2Requests = new List<string>();
		private static readonly Process K2Server, SMTPSink;

		static Harness()
		{
			Directory.CreateDirectory(Work);
			// This must be set before any EventLog use; Mono then keeps each log as files under
			// Work/eventlog.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Work, "eventlog"));
			K2Server = Start("stubs/k2server.py sample-token samples/K2_Server/appsettings.json samples/UP_OnLine/appsettings.json");
			// Output arrives on another thread, hence the lock. The null Data that marks the end
			// of output is skipped.
			K2Server.OutputDataReceived += (sender, e) => { lock (K2Requests) { if (e.Data != null) K2Requests.Add(e.Data); } };
			K2Server.BeginOutputReadLine();
			// The Mailbox handler stores each received mail as a file under Work/mail, where Mails
			// reads it.
			SMTPSink = Start("-m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox " + Path.Combine(Work, "mail"));
			// Blocks for up to 20 seconds until both ports accept connections.
			WaitFor(() => Listening(5080) && Listening(2525));
		}

		private static bool Listening(int port)
		{
			try
			{
				new System.Net.Sockets.TcpClient("127.0.0.1", port).Close();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Starts a Python program that ends with the test run, when its standard input closes.
		/// </summary>
		private static Process Start(string arguments)
		{
			// sh runs Python in the background and blocks on read. When this process ends, its
			// standard input closes, read returns, and kill $! stops the Python process.
			return Process.Start(new ProcessStartInfo("sh", "-c \"/usr/bin/python3 " + arguments + " & read x; kill $!\"") { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
		}

		/// <summary>
		/// Empties the log, the mails and the requests seen, and makes the sample databases anew.
		/// </summary>
		public static void Reset()
		{
			if (EventLog.Exists(Log))
			{
				new EventLog(Log).Clear();
			}
			foreach (string item in Mails(true))
			{
				File.Delete(item);
			}
			lock (K2Requests)
			{
				K2Requests.Clear();
			}
			// The script gets the current directory as its argument. Waiting for it to exit keeps
			// a test from reading the previous test's databases.
			Process.Start(new ProcessStartInfo("sh", "samples/make-db.sh " + Environment.CurrentDirectory) { WorkingDirectory = Root, UseShellExecute = false }).WaitForExit();
		}

		public static string[] Mails(bool files = false)
		{
			string strFolder = Path.Combine(Work, "mail", "new");
			// Ordering by write time, then by name for equal times, lists mails in arrival order.
			// With files true, the paths come back instead of the texts.
			return (Directory.Exists(strFolder) ? Directory.GetFiles(strFolder).OrderBy(x => File.GetLastWriteTimeUtc(x)).ThenBy(x => x).Select(x => files ? x : File.ReadAllText(x)).ToArray() : new string[0]);
		}

		public static string[] Messages(string log = Log)
		{
			return new EventLog(log).Entries.Cast<EventLogEntry>().Select(x => x.Message).ToArray();
		}

		public static string[] Rows(string db)
		{
			SqlConnection SQLconn = new SqlConnection("Data Source=" + db);
			SQLconn.Open();
			SqlDataReader reader = new SqlCommand("SELECT [NotifyGUID] FROM [UP_OnLine_Notify] ORDER BY [NotifyGUID]", SQLconn).ExecuteReader();
			List<string> lstResult = new List<string>();
			while (reader.Read())
			{
				lstResult.Add((string)reader["NotifyGUID"]);
			}
			reader.Close();
			SQLconn.Close();
			return lstResult.ToArray();
		}

		/// <summary>
		/// Copies a sample settings file, edited, into a folder of its own; returns the folder.
		/// </summary>
		public static string Settings(string sample, Action<JObject> edit)
		{
			JObject objSettings = JObject.Parse(File.ReadAllText(Path.Combine(Root, "samples", sample, "appsettings.json")));
			edit(objSettings);
			// A new folder per call keeps the edited settings of different tests apart.
			string strFolder = Path.Combine(Work, sample + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(strFolder);
			File.WriteAllText(Path.Combine(strFolder, "appsettings.json"), objSettings.ToString());
			return strFolder;
		}

		public static void Running(string serviceName, bool running)
		{
			// ServiceController.Status reads Running while this file exists and Stopped otherwise.
			// File.Delete does nothing when the file is already gone.
			string strLock = Path.Combine("/tmp", serviceName + ".lock");
			if (running == true)
			{
				File.WriteAllText(strLock, "");
			}
			else
			{
				File.Delete(strLock);
			}
		}

		public static bool WaitFor(Func<bool> condition, int seconds = 20)
		{
			// Checks the condition every 100 ms and returns false once the deadline passes with it
			// still false.
			DateTime dtEnd = DateTime.Now.AddSeconds(seconds);
			while (condition() == false)
			{
				if (DateTime.Now > dtEnd)
				{
					return false;
				}
				Thread.Sleep(100);
			}
			return true;
		}
	}

	/// <summary>
	/// The service as mono-service drives it, its handlers reachable.
	/// </summary>
	public class TestService : UPNotifyHandler
	{
		public const string Name = "UPNotifyHandlerTest";

		/// <summary>
		/// The arguments follow the service constructor's order: Name as both name and log source,
		/// verbose logging, culture en-US, the two settings folders, and M4GO off.
		/// </summary>
		public TestService(string K2ServerFolder, string UPOnLineFolder) : base(Name, Name, true, "en-US", K2ServerFolder, UPOnLineFolder, false)
		{
		}

		public void Start() { this.OnStart(new string[0]); }
		/// <summary>
		/// new hides ServiceBase.Stop, so the test calls OnStop directly instead of going through
		/// the service manager.
		/// </summary>
		public new void Stop() { this.OnStop(); }
		public void Pause() { this.OnPause(); }
		public void Continue() { this.OnContinue(); }
		public void Command(int command) { this.OnCustomCommand(command); }
		public void Power(PowerBroadcastStatus status) { this.OnPowerEvent(status); }
		public void Shutdown() { this.OnShutdown(); }
		/// <summary>
		/// A default SessionChangeDescription is enough to run the handler.
		/// </summary>
		public void Session() { this.OnSessionChange(new SessionChangeDescription()); }
	}
}
