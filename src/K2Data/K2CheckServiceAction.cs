/*
 * Runs a scheduled health check on the base timer, passing no handler and overriding OnElapsed
 * instead. Each tick pauses the timer, gathers failure messages, logs them, updates the
 * consecutive-failure count, mails if needed, and then rearms the timer.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;

namespace K2Data
{
	/// <summary>
	/// Checks on each tick that the K2 server still grants a token and that the companion service
	/// is running. Each failure is a warning; one alert mail goes to the email settings' to once
	/// the given number of ticks in a row have failed, and a passing tick starts the count again.
	/// </summary>
	public class K2CheckServiceAction : K2ServiceAction
	{
		private readonly K2_Server m_K2Server;
		private readonly string m_ServiceName;
		private readonly string m_CheckedService;
		private readonly int m_Checks;
		private readonly K2EMail m_EMail;
		private readonly K2ServiceLog m_ServiceLog;
		private readonly string m_Company;
		private readonly bool m_LogVerbose;
		private int m_Failed = 0;

		public K2CheckServiceAction(K2_Server settings, string serviceName, string checkedService, int? checks, K2EMail email, double interval, K2ServiceLog log, string company, bool verbose) : base(null, interval)
		{
			this.m_K2Server = settings;
			this.m_ServiceName = serviceName;
			this.m_CheckedService = checkedService;
			// A null or non-positive count becomes 1; for example, null gives 1, 0 gives 1 and 5
			// gives 5.
			this.m_Checks = Math.Max(checks ?? 1, 1);
			this.m_EMail = email;
			this.m_ServiceLog = log;
			this.m_Company = company;
			this.m_LogVerbose = verbose;
		}

		private static bool IsRunning(string serviceName)
		{
			try
			{
				// Any exception while reading the status, including one for an unknown service,
				// counts as not running.
				using (ServiceController svcCheck = new ServiceController(serviceName))
				{
					return svcCheck.Status == ServiceControllerStatus.Running;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		protected override void OnElapsed(object sender, ElapsedEventArgs e)
		{
			// Pausing first means no new tick can fire while the checks and the mail run; OnTick
			// stays true until the end of this method.
			this.Stop(true);
			if (this.m_LogVerbose == true)
			{
				K2ServiceLog.LogInformation(this.m_ServiceLog, this.m_Company, this.GetType().Name, "OnElapsed", K2Translate.checkTick());
			}

			List<string> lstFailures = new List<string>();
			string strToken;
			// A null server is a failure without calling Refresh, and the token itself is not
			// used.
			if (this.m_K2Server == null || K2Token.Refresh(this.m_K2Server, out strToken, this.m_ServiceLog) == false)
			{
				lstFailures.Add(K2Translate.serverNotAvailable(this.m_K2Server != null ? this.m_K2Server.url : null));
			}
			if (IsRunning(this.m_CheckedService) == false)
			{
				lstFailures.Add(K2Translate.serviceNotRunning(this.m_CheckedService));
			}
			foreach (string item in lstFailures)
			{
				K2ServiceLog.LogWarning(this.m_ServiceLog, this.m_Company, this.GetType().Name, "OnElapsed", item);
			}

			this.m_Failed = (lstFailures.Count > 0 ? this.m_Failed + 1 : 0);
			// Because the test is equality, only the tick that reaches the count sends mail. With
			// a count of 3, the third failure sends it and a fourth does not.
			if (this.m_Failed == this.m_Checks && this.m_EMail != null)
			{
				Task<string> mailResult = this.m_EMail.Send(new string[] { this.m_EMail.to }, null, null, null, null, null, K2Translate.checkAlert(this.m_ServiceName, this.m_Failed), String.Join(Environment.NewLine, lstFailures), this.m_ServiceLog);
				mailResult.Wait();
			}

			// If its own service is not running, the timer is not rearmed and checking stops.
			if (IsRunning(this.m_ServiceName) == true)
			{
				this.Start(false);
			}
			this.OnTick = false;
		}
	}
}
