/*
 * Runs as a Windows service that repeatedly takes one pending notification row from the configured
 * company databases, e-mails it, and deletes the row once the mail call reports success. It also
 * runs a check action built from the settings, and a maintenance timer that posts each company's
 * name to a web API. Initialize builds the log, culture, settings and the three timer actions on
 * demand, and every service callback calls it first, so these fields exist whichever callback
 * arrives first. StartTimers refreshes a token, loads and decrypts the companies, then starts the
 * timers. StopTimers halts them and empties the company list, so the list is filled only between a
 * start or continue and the next stop or pause.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Linq;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Globalization;
using Microsoft.Data.SqlClient;
using K2Data;
using UPData;

namespace UPNotifyHandlerAPI
{
	/// <summary>
	/// Notifiche
	/// </summary>
	public class UPNotifyHandler : ServiceBase
	{
		/// <summary>
		/// Loaded by Initialize from a main and a custom settings file. Supplies the server
		/// settings passed to the check action and the e-mail sender used by SendNotify; while it
		/// or its email is null, SendNotify returns false and no row is deleted.
		/// </summary>
		protected K2SettingsAPI m_K2Settings;
		/// <summary>
		/// Supplies the server and on-line connection settings, the company source and the
		/// NotifyHandler timer values; when it is null, every interval falls back to its default.
		/// </summary>
		protected UPSettingsAPI m_UPSettings;
		/// <summary>
		/// Drives ServiceTimer_Tick. The interval comes from serviceseconds, with an optional first
		/// delay from firstserviceseconds.
		/// </summary>
		private K2ServiceAction m_ServiceAction;
		/// <summary>
		/// Built with this service's name, a companion service name and the e-mail settings. It is
		/// started only when at least one company loaded.
		/// </summary>
		private K2CheckServiceAction m_CheckServicesAction;
		/// <summary>
		/// Drives MaintenanceTimer_Tick every maintenanceminutes, which defaults to 120.
		/// </summary>
		private K2ServiceAction m_MaintenanceAction;
		/// <summary>
		/// Created by Initialize and shared with settings loading, token refresh, company loading
		/// and the background maintenance task.
		/// </summary>
		protected K2ServiceLog m_ServiceLog;

		protected readonly string m_LogSource;
		protected readonly string m_Culture;
		/// <summary>
		/// When this folder and m_UPOnLineFolder are blank, Initialize derives the settings paths
		/// from the executable's folder instead.
		/// </summary>
		protected readonly string m_K2ServerFolder;
		protected readonly string m_UPOnLineFolder;
		protected readonly bool m_LogVerbose;
		/// <summary>
		/// Used as the standard-layout flag only when a settings folder is given explicitly;
		/// otherwise the flag comes from an Installation.ver file.
		/// </summary>
		protected readonly bool m_M4GO;

		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Filled by K2Token.Refresh in StartTimers and used there to decrypt each company.
		/// </summary>
		private string m_Token = String.Empty;
		/// <summary>
		/// An empty list makes each notification tick log a warning and do nothing else.
		/// </summary>
		private IEnumerable<UPCompany> m_Companies = Enumerable.Empty<UPCompany>();

		/// <summary>
		/// Company of the last notification picked. GetFirst resumes its search after it, so one
		/// company with many rows can't keep the others waiting.
		/// </summary>
		private string m_LastCompany = String.Empty;

		// Initiate Status HANDLE
		[DllImport("advapi32.dll", SetLastError = true)]
		protected static extern Boolean SetServiceStatus (IntPtr handle, ref ServiceStatus serviceStatus);
		[DllImport("advapi32.dll", SetLastError = true)]
		protected static extern Boolean QueryServiceStatus(IntPtr handle, out ServiceStatus serviceStatus);

		// Initiate Status ENUM
		/// <summary>
		/// These values are the Win32 service state codes and must not be renumbered.
		/// </summary>
		public enum ServiceState
		{
			SERVICE_STOPPED = 0x00000001,
			SERVICE_START_PENDING = 0x00000002,
			SERVICE_STOP_PENDING = 0x00000003,
			SERVICE_RUNNING = 0x00000004,
			SERVICE_CONTINUE_PENDING = 0x00000005,
			SERVICE_PAUSE_PENDING = 0x00000006,
			SERVICE_PAUSED = 0x00000007,
		}

		// Initiate Status STRUCT
		/// <summary>
		/// Field order and sizes must match the Win32 SERVICE_STATUS layout, because the struct
		/// is passed by reference to advapi32.
		/// </summary>
		public struct ServiceStatus
		{
			public Int32 dwServiceType;
			public ServiceState dwCurrentState;
			public Int32 dwControlsAccepted;
			public Int32 dwWin32ExitCode;
			public Int32 dwServiceSpecificExitCode;
			public Int32 dwCheckPoint;
			public Int32 dwWaitHint;
		}

		public UPNotifyHandler(string Name, string LogSource, bool LogVerbose, string Culture, string K2ServerFolder, string UPOnLineFolder, bool M4GO)
		{
			// InitializeComponent assigns a default ServiceName, so it must run before the
			// assignment below, which overrides it with the configured name.
			this.InitializeComponent();

			this.ServiceName = Name;
			this.m_LogSource = LogSource;
			this.m_LogVerbose = LogVerbose;
			this.m_Culture = Culture;
			this.m_K2ServerFolder = K2ServerFolder;
			this.m_UPOnLineFolder = UPOnLineFolder;
			this.m_M4GO = M4GO;
			// Without this flag the service control manager never delivers OnPause and OnContinue.
			this.CanPauseAndContinue = true;
			this.CanStop = true;

			// COMPATIBILITA'
			if (EventLog.SourceExists("UPNotifySource"))
			{
				EventLog.DeleteEventSource("UPNotifySource");
			}
			if (EventLog.Exists("UPNotifyLog"))
			{
				EventLog.Delete("UPNotifyLog");
			}

			if (EventLog.SourceExists("UPNotifyHandler_interop"))
			{
				EventLog.DeleteEventSource("UPNotifyHandler_interop");
			}

			if (EventLog.SourceExists("SpeedUP notify service"))
			{
				EventLog.DeleteEventSource("SpeedUP notify service");
			}
			// This service's own source is deleted only when it is registered under the same log
			// name that Initialize opens K2ServiceLog on; under any other log it is left alone.
			if (EventLog.SourceExists(this.ServiceName))
			{
				if (EventLog.LogNameFromSourceName(this.ServiceName, ".") == "SpeedUP On-Line services")
				{
					EventLog.DeleteEventSource(this.ServiceName);
				}
			}

			// OnCustomCommand writes its status report through this source, so it has to exist
			// before that command arrives.
			if (!EventLog.SourceExists(this.ServiceName + "_interop"))
			{
				EventLog.CreateEventSource(this.ServiceName + "_interop", "Resource Kit services");
			}
		}

		/// <summary>
		/// Loads companies only when the settings and server section exist, the token refresh
		/// succeeds and the on-line section exists; the &amp;&amp; chain stops at the first
		/// failure, so no refresh is tried without settings. Any failure leaves the list empty. The
		/// notification action starts in every case, while the check and maintenance actions need
		/// at least one company.
		/// </summary>
		private void StartTimers()
		{
			if (this.m_UPSettings != null && this.m_UPSettings.K2_Server != null && K2Token.Refresh(this.m_UPSettings.K2_Server, out this.m_Token, this.m_ServiceLog) && this.m_UPSettings.UP_OnLine != null)
			{
				this.m_Companies = UPCompany.Load(this.m_UPSettings.UP_OnLine, false, true, this.m_ServiceLog);
				if (this.m_Companies.Any())
				{
					foreach (UPCompany item in this.m_Companies)
					{
						// Decryption needs the token just refreshed, so it can only happen inside
						// this branch.
						UPCompany.Decrypt(item, this.m_Token, this.m_ServiceLog);
					}
				}
			}
			else
			{
				this.m_Companies = Enumerable.Empty<UPCompany>();
			}

			// Starting this action even with no companies means each tick logs the no-company
			// warning instead of staying silent.
			if (this.m_ServiceAction != null)
			{
				this.m_ServiceAction.Start(true);
			}

			if (this.m_Companies.Any())
			{
				if (this.m_CheckServicesAction != null)
				{
					this.m_CheckServicesAction.Start(true);
				}
				if (this.m_MaintenanceAction != null)
				{
					this.m_MaintenanceAction.Start(true);
				}
			}
		}

		/// <summary>
		/// Stops all three actions, optionally waits for ticks in progress, then empties the
		/// company list. OnStop passes true so it reports Stopped only after work ends; OnPause
		/// passes false and returns at once.
		/// </summary>
		private void StopTimers(bool bWaitNotWorking)
		{
			if (this.m_ServiceAction != null)
			{
				this.m_ServiceAction.Stop(false);
			}

			if (this.m_CheckServicesAction != null)
			{
				this.m_CheckServicesAction.Stop(false);
			}

			if (this.m_MaintenanceAction != null)
			{
				this.m_MaintenanceAction.Stop(false);
			}

			// Polls once a second until every action reports OnTick false. The tick handlers clear
			// that flag as their last step.
			while (bWaitNotWorking == true && ((this.m_ServiceAction != null && this.m_ServiceAction.OnTick == true) || (this.m_CheckServicesAction != null && this.m_CheckServicesAction.OnTick == true) || (this.m_MaintenanceAction != null && this.m_MaintenanceAction.OnTick == true)))
			{
				Thread.Sleep(1000);
			}

			// Emptying the list here means a later StartTimers must reload and decrypt the
			// companies before any tick can send mail.
			this.m_Companies = Enumerable.Empty<UPCompany>();
		}

        protected override void OnStart(string[] args)
		{
			// Set up a time out of 120 seconds for OnStart.
			this.Initialize(true);
			ServiceStatus serviceStatus = new ServiceStatus();
			serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
			serviceStatus.dwWaitHint = 120000;
			// Start-pending is reported before StartTimers because the token refresh and company
			// loading can be slow. Running is reported only after they finish.
			UPNotifyHandler.SetServiceStatus(this.ServiceHandle, ref serviceStatus);
			base.OnStart(args);

			if (this.m_LogVerbose == true)
			{
				K2ServiceLog.LogInformation(this.m_ServiceLog, null, this.GetType().Name, "OnStart", K2Translate.svcStarting(this.ServiceName, this.CanShutdown, this.CanHandlePowerEvent, this.CanHandleSessionChangeEvent));
			}

			// Start the timers.
			this.StartTimers();

			// Change the service state back to Running.
			serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
			UPNotifyHandler.SetServiceStatus(this.ServiceHandle, ref serviceStatus);
		}

		protected override void OnStop()
		{
			// Set up a time out of 300 seconds for OnStop.
			this.Initialize(false);
			ServiceStatus serviceStatus = new ServiceStatus();
			serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
			serviceStatus.dwWaitHint = 300000;
			UPNotifyHandler.SetServiceStatus(this.ServiceHandle, ref serviceStatus);

			if (this.m_LogVerbose == true)
			{
				K2ServiceLog.LogInformation(this.m_ServiceLog, null, this.GetType().Name, "OnStop", K2Translate.svcStopping(this.ServiceName));
			}

			// Stop the timer if it is running.
			this.StopTimers(true);
			base.OnStop();

			// Change the service state back to Stopped.
			serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
			UPNotifyHandler.SetServiceStatus(this.ServiceHandle, ref serviceStatus);
		}

		protected override void OnPause()
		{
			// Set up a time out of 120 seconds for OnPause.
			this.Initialize(false);
			ServiceStatus serviceStatus = new ServiceStatus();
			serviceStatus.dwCurrentState = ServiceState.SERVICE_PAUSE_PENDING;
			serviceStatus.dwWaitHint = 120000;
			UPNotifyHandler.SetServiceStatus(this.ServiceHandle, ref serviceStatus);

			if (this.m_LogVerbose == true)
			{
				K2ServiceLog.LogInformation(this.m_ServiceLog, null, this.GetType().Name, "OnPause", K2Translate.svcPausing(this.ServiceName));
			}

			// Stop the timer if it is running.
			this.StopTimers(false);
			base.OnPause();

			// Change the service state to Paused.
			serviceStatus.dwCurrentState = ServiceState.SERVICE_PAUSED;
			UPNotifyHandler.SetServiceStatus(this.ServiceHandle, ref serviceStatus);
		}

		protected override void OnContinue()
		{
			// Set up a time out of 120 seconds for OnContinue.
			this.Initialize(false);
			ServiceStatus serviceStatus = new ServiceStatus();
			serviceStatus.dwCurrentState = ServiceState.SERVICE_CONTINUE_PENDING;
			serviceStatus.dwWaitHint = 120000;
			UPNotifyHandler.SetServiceStatus(this.ServiceHandle, ref serviceStatus);
			base.OnContinue();

			if (this.m_LogVerbose == true)
			{
				K2ServiceLog.LogInformation(this.m_ServiceLog, null, this.GetType().Name, "OnContinue", K2Translate.svcResuming(this.ServiceName));
			}

			// Start the timers.
			this.StartTimers();

			// Change the service state back to Running.
			serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
			UPNotifyHandler.SetServiceStatus(this.ServiceHandle, ref serviceStatus);
		}

		protected override void OnCustomCommand(int command)
		{
			// Windows passes only codes 128 to 255 to a service as custom commands. Code 128
			// writes a status report to the event log; any other code is only logged when verbose.
			this.Initialize(false);

			// For each action the report says it is in a tick, or gives its next run time. An
			// action whose NextRun is earlier than now adds no line, so the report can be empty.
			if (command == 128)
			{
				StringBuilder sb = new StringBuilder(200);
				if (this.m_ServiceAction != null)
				{
					if (this.m_ServiceAction.OnTick == true)
					{
						sb.AppendLine(K2Translate.onServiceTick());
					}
					else
					{
						if (this.m_ServiceAction.NextRun >= DateTime.Now)
						{
							sb.AppendLine(K2Translate.nextServiceTick(this.m_ServiceAction.NextRun));
						}
					}
				}
				if (this.m_CheckServicesAction != null)
				{
					if (this.m_CheckServicesAction.OnTick == true)
					{
						sb.AppendLine(UPTranslate.onCheckServicesTick());
					}
					else
					{
						if (this.m_CheckServicesAction.NextRun >= DateTime.Now)
						{
							sb.AppendLine(UPTranslate.nextCheckServicesTick(this.m_CheckServicesAction.NextRun));
						}
					}
				}
				if (this.m_MaintenanceAction != null)
				{
					if (this.m_MaintenanceAction.OnTick == true)
					{
						sb.AppendLine(UPTranslate.onDBMaintenanceTick());
					}
					else
					{
						if (this.m_MaintenanceAction.NextRun >= DateTime.Now)
						{
							sb.AppendLine(UPTranslate.nextDBMaintenanceTick(this.m_MaintenanceAction.NextRun));
						}
					}
				}

				// The entry goes through the interop source created in the constructor, not
				// through m_ServiceLog, as a SuccessAudit entry with event ID 8.
				EventLog log = new EventLog();
				log.Source = this.ServiceName + "_interop";
				log.Log = "Resource Kit services";
				if (log != null)
				{
					log.WriteEntry(sb.ToString(), EventLogEntryType.SuccessAudit, 8);
					log.Dispose();
				}
			}
			else
			{
				if (this.m_LogVerbose == true)
				{
					K2ServiceLog.LogInformation(this.m_ServiceLog, null, this.GetType().Name, "OnCustomCommand", "Custom command: " + command.ToString());
				}
			}

			base.OnCustomCommand(command);
		}

		protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
		{
			// Initialize runs first, like in every callback, so m_ServiceLog exists even if this
			// is the first event the service sees.
			this.Initialize(false);

			if (this.m_LogVerbose == true)
			{
				K2ServiceLog.LogInformation(this.m_ServiceLog, null, this.GetType().Name, "OnPowerEvent", "Power event: " + powerStatus.ToString());
			}

			return base.OnPowerEvent(powerStatus);
		}

		protected override void OnShutdown()
		{
			// Same pattern as OnPowerEvent: ensure the log exists, log when verbose, then defer to
			// the base class.
			this.Initialize(false);

			if (this.m_LogVerbose == true)
			{
				K2ServiceLog.LogInformation(this.m_ServiceLog, null, this.GetType().Name, "OnShutdown", "Shutdown");
			}

			base.OnShutdown();
		}

		protected override void OnSessionChange(SessionChangeDescription changeDescription)
		{
			// Same pattern: ensure the log exists, log the session id and reason when verbose,
			// then defer to the base class.
			this.Initialize(false);

			if (this.m_LogVerbose == true)
			{
				K2ServiceLog.LogInformation(this.m_ServiceLog, null, this.GetType().Name, "OnSessionChange", "Session " + changeDescription.SessionId.ToString() + " change: " + changeDescription.Reason.ToString());
			}

			base.OnSessionChange(changeDescription);
		}

		/// <summary>
		/// With bForce every part is rebuilt; otherwise only null parts are created. The order
		/// matters: the log comes first because settings loading and the actions take it, and the
		/// settings come before the actions because the intervals and the check action read them.
		/// </summary>
		private void Initialize(bool bForce)
		{
			#region Log
			if (bForce == true || this.m_ServiceLog == null)
			{
				this.m_ServiceLog = new K2ServiceLog("SpeedUP On-Line services", this.m_LogSource);
			}
			#endregion

			#region Cultura
			// Applies a non-blank configured culture to the current culture and UI culture. It is
			// then copied to the default thread cultures, so other threads that haven't set their
			// own culture format text the same way.
			if (String.IsNullOrWhiteSpace(this.m_Culture) == false)
			{
				if (this.m_Culture != CultureInfo.CurrentCulture.Name || this.m_Culture != CultureInfo.CurrentUICulture.Name)
				{
					// Passing false ignores the user's regional overrides, so formatting follows
					// the named culture as defined.
					CultureInfo objCultureInfo = new CultureInfo(this.m_Culture, false);

					if (this.m_Culture != CultureInfo.CurrentCulture.Name)
					{
						CultureInfo.CurrentCulture = objCultureInfo;
					}
					if (this.m_Culture != CultureInfo.CurrentUICulture.Name)
					{
						CultureInfo.CurrentUICulture = objCultureInfo;
					}
				}
			}
			if (CultureInfo.DefaultThreadCurrentCulture != CultureInfo.CurrentCulture)
			{
				CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture;
			}
			if (CultureInfo.DefaultThreadCurrentUICulture != CultureInfo.CurrentUICulture)
			{
				CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture;
			}
			if (Thread.CurrentThread.CurrentCulture != CultureInfo.CurrentCulture)
			{
				Thread.CurrentThread.CurrentCulture = CultureInfo.CurrentCulture;
			}
			if (Thread.CurrentThread.CurrentUICulture != CultureInfo.CurrentUICulture)
			{
				Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentUICulture;
			}
			#endregion

			#region Default settings
			if (bForce == true || this.m_K2Settings == null)
			{
				string strMainSettings, strCustomSettings;
				bool bStandard;

				// With an explicit folder, the main file and the custom file sit in that folder.
				// Without one, both paths come from the executable's appsettings.json by string
				// replacement. String.Replace is ordinal and case-sensitive, so a folder lacking
				// the exact segment leaves the path unchanged.
				if (String.IsNullOrWhiteSpace(this.m_K2ServerFolder) == false)
				{
					strMainSettings = Path.Combine(this.m_K2ServerFolder, "appsettings.json");
					bStandard = this.m_M4GO;
					strCustomSettings = strMainSettings;
				}
				else
				{
					string strFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
					strMainSettings = strFile.Replace("\\UPie\\UP_OnLine\\Files\\Others\\appsettings.json", "\\ResKit2C\\K2_Server\\K2_ServerAPI\\appsettings.json");
					// The standard layout is detected by an Installation.ver file in the folder
					// obtained by removing the application subpath from the base directory.
					bStandard = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("\\Applications\\UPie\\UP_OnLine\\Files\\Others", ""), "Installation.ver"));
					if (bStandard == true)
					{
						strCustomSettings = strFile.Replace("\\Standard\\", "\\Custom\\Companies\\AllCompanies\\").Replace("\\UPie\\UP_OnLine\\Files\\Others\\appsettings.json", "\\ResKit2C\\K2_Server\\Files\\Others\\AllUsers\\appsettings.json");
					}
					else
					{
						strCustomSettings = strFile.Replace("\\UPie\\UP_OnLine\\", "\\ResKit2C\\K2_Server\\");
					}
				}
				// Only the file name differs by layout. For example, folder C:\S with m_M4GO true
				// gives main C:\S\appsettings.json and custom C:\S\customsettings.json; with
				// m_M4GO false the custom name takes the other suffix.
				if (bStandard == true)
				{
					strCustomSettings = strCustomSettings.Replace("\\appsettings.json", "\\customsettings.json");
				}
				else
				{
					strCustomSettings = strCustomSettings.Replace("\\appsettings.json", "\\customsettings_MagoWebCustom.json");
				}

				this.m_K2Settings = K2SettingsAPI.Load(strMainSettings, strCustomSettings, bStandard, this.m_ServiceLog);
			}
			if (bForce == true || this.m_UPSettings == null)
			{
				string strMainSettings, strCustomSettings;
				bool bStandard;

				// Same scheme as the K2 settings above, but the main file is in the on-line API
				// folder, and outside the standard layout the custom file stays next to the
				// executable.
				if (String.IsNullOrWhiteSpace(this.m_UPOnLineFolder) == false)
				{
					strMainSettings = Path.Combine(this.m_UPOnLineFolder, "appsettings.json");
					bStandard = this.m_M4GO;
					strCustomSettings = strMainSettings;
				}
				else
				{
					string strFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
					strMainSettings = strFile.Replace("\\UPie\\UP_OnLine\\Files\\Others\\appsettings.json", "\\UPie\\UP_OnLine\\UP_OnLineAPI\\appsettings.json");
					bStandard = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("\\Applications\\UPie\\UP_OnLine\\Files\\Others", ""), "Installation.ver"));
					if (bStandard == true)
					{
						strCustomSettings = strFile.Replace("\\Standard\\", "\\Custom\\Companies\\AllCompanies\\").Replace("\\Files\\Others\\appsettings.json", "\\Files\\Others\\AllUsers\\appsettings.json");
					}
					else
					{
						strCustomSettings = strFile;
					}
				}
				if (bStandard == true)
				{
					strCustomSettings = strCustomSettings.Replace("\\appsettings.json", "\\customsettings.json");
				}
				else
				{
					strCustomSettings = strCustomSettings.Replace("\\appsettings.json", "\\customsettings_MagoWebCustom.json");
				}

				this.m_UPSettings = UPSettingsAPI.Load(strMainSettings, strCustomSettings, bStandard, this.m_ServiceLog);
			}

			// serviceseconds defaults to 30, and any value below 1 becomes 30 before the
			// conversion to milliseconds. For example, 0.5 gives 30000 ms and 45 gives 45000 ms. A
			// given firstserviceseconds gets the same floor; when it is absent, the log line
			// reports the run interval as the first delay.
			if (bForce == true || this.m_ServiceAction == null)
			{
				double dblRun = 0;
				double? dblBoot = null;
				if (this.m_UPSettings != null)
				{
					if (this.m_UPSettings.NotifyHandler != null)
					{
						dblRun = (this.m_UPSettings.NotifyHandler.serviceseconds ?? 30);
						dblBoot = this.m_UPSettings.NotifyHandler.firstserviceseconds;
					}
				}
				if (dblRun < 1)
				{
					dblRun = 30.0;
				}
				dblRun = dblRun * 1000;
				if (dblBoot != null)
				{
					if (dblBoot.Value < 1)
					{
						dblBoot = 30;
					}
					dblBoot = dblBoot * 1000;
				}

				this.m_ServiceAction = new K2ServiceAction(new ElapsedEventHandler(this.ServiceTimer_Tick), dblRun, dblBoot);
				// Logged as a warning whether or not logging is verbose, so the active intervals
				// always appear after each rebuild.
				K2ServiceLog.LogWarning(this.m_ServiceLog, null, this.GetType().Name, "Initialize", K2Translate.timerSeconds((int)(dblRun / 1000), dblBoot != null ? (int)(dblBoot.Value / 1000) : (int)(dblRun / 1000)));
			}
			// checkminutes defaults to 5, and a value below 1 becomes 5. For example, 2 gives
			// 120000 ms. The companion service name is picked from this service's own name.
			if (bForce == true || this.m_CheckServicesAction == null)
			{
				double dblRun = 0;
				if (this.m_UPSettings != null)
				{
					if (this.m_UPSettings.NotifyHandler != null)
					{
						dblRun = (this.m_UPSettings.NotifyHandler.checkminutes ?? 5);
					}
				}
				if (dblRun < 1)
				{
					dblRun = 5.0;
				}
				dblRun = dblRun * 60 * 1000;
				this.m_CheckServicesAction = new K2CheckServiceAction((this.m_K2Settings != null ? this.m_K2Settings.K2_Server : null), this.ServiceName, (this.ServiceName == "UPNotifyHandler4" ? "UPRequestHandler4" : "UPRequestHandlerWeb"), (this.m_UPSettings != null ? this.m_UPSettings.RequestHandler.checks : null), (this.m_K2Settings != null ? this.m_K2Settings.email : null), dblRun, this.m_ServiceLog, null, this.m_LogVerbose);
				K2ServiceLog.LogWarning(this.m_ServiceLog, null, this.GetType().Name, "Initialize", UPTranslate.checkTimerMinutes((int)(dblRun / (60 * 1000))));
			}
			// maintenanceminutes defaults to 120, and a value below 1 becomes 120. So the default
			// is 7200000 ms.
			if (bForce == true || this.m_MaintenanceAction == null)
			{
				double dblRun = 0;
				if (this.m_UPSettings != null)
				{
					if (this.m_UPSettings.NotifyHandler != null)
					{
						dblRun = this.m_UPSettings.NotifyHandler.maintenanceminutes ?? 120;
					}
				}
				if (dblRun < 1)
				{
					dblRun = 120.0;
				}
				dblRun = dblRun * 60 * 1000;
				this.m_MaintenanceAction = new K2ServiceAction(new ElapsedEventHandler(this.MaintenanceTimer_Tick), dblRun);
				K2ServiceLog.LogWarning(this.m_ServiceLog, null, this.GetType().Name, "Initialize", UPTranslate.maintenanceTimerMinutes((int)(dblRun / (60 * 1000))));
			}
			#endregion
		}

		/// <summary>
		/// Returns the oldest row with NotifyType of 3 or more, ordered by date then GUID, from the
		/// first company after PreviousCompany that has one, and sets its company. On success the
		/// connection comes back open and the caller must close it; otherwise SQLconn is null. For
		/// companies A, B, C and previous B, the first pass searches only C; if C has nothing, a
		/// second pass searches A, B and C.
		/// </summary>
		private UPNotify GetFirst(string PreviousCompany, out SqlConnection SQLconn)
		{
			UPNotify objResult = null;
			SQLconn = null;
			while (true)
			{
				bool bCompany = false;
				foreach (UPCompany item in this.m_Companies)
				{
					// Companies up to and including the previous one are skipped. If
					// PreviousCompany matches no company, the first pass searches nothing and the
					// second pass covers all of them.
					if (String.IsNullOrWhiteSpace(item.company) == false && item.company == PreviousCompany)
					{
						bCompany = true;
					}
					else if ((String.IsNullOrWhiteSpace(PreviousCompany) == true) || bCompany == true)
					{
						if (this.m_LogVerbose == true)
						{
							K2ServiceLog.LogInformation(this.m_ServiceLog, null, this.GetType().Name, "GetFirst", UPTranslate.searchNotify(item.company));
						}

						// A company whose connection can't be built is skipped.
						SQLconn = item.NewSQLConnection(this.m_ServiceLog);
						if (SQLconn != null)
						{
							// The query appends WHERE straight after GetSqlFields, so that text
							// has to end with a FROM clause that aliases the table as N.
							string strQuery = "SELECT TOP 1 " + UPNotify.GetSqlFields() + "WHERE N.[NotifyType]>=3 ORDER BY N.[NotifyDate],N.[NotifyGUID]";

							SqlDataReader sqlrData = null;
							try
							{
								// A database that can't be reached is logged and the next company
								// is searched.
								SQLconn.Open();
								sqlrData = new SqlCommand(strQuery, SQLconn).ExecuteReader();
								if (sqlrData.Read())
								{
									objResult = new UPNotify(sqlrData);
									objResult.company = item.company;
									// Leaving the loop here skips the close steps below, which is
									// how the open connection reaches the caller.
									break;
								}
							}
							catch (Exception objEx)
							{
								K2ServiceLog.LogException(this.m_ServiceLog, null, this.GetType().Name, "GetFirst", objEx);
								objResult = null;
							}
							if (sqlrData != null)
							{
								if (sqlrData.IsClosed == false)
								{
									sqlrData.Close();
								}
							}
							// Closes the connection of a company that had no row, or that failed,
							// before moving on to the next one.
							SQLconn.Close();
						}
					}
				}
				// Stops once a row is found or a full pass from the start has run; otherwise the
				// loop repeats once from the first company.
				if (objResult != null || String.IsNullOrWhiteSpace(PreviousCompany) == true)
				{
					break;
				}
				PreviousCompany = String.Empty;
			}

			// After a failed search SQLconn can still refer to the last company's connection, so
			// it is closed and set to null for the caller.
			if (objResult == null)
			{
				if (SQLconn != null)
				{
					SQLconn.Close();
				}
				SQLconn = null;
			}

			return objResult;
		}

		/// <summary>
		/// Returns true only when the configured sender returns non-blank text. A null notification
		/// or missing e-mail settings gives false. Type 3 builds a success subject, 4 a failure
		/// subject, and any other or missing type a generic one.
		/// </summary>
		private bool SendNotify(UPNotify notify)
		{
			if (notify != null)
			{
				if (this.m_K2Settings != null && this.m_K2Settings.email != null)
				{
					string strSubject, strDefinition;
					if (notify.type.HasValue)
					{
						switch (notify.type.Value)
						{
							case 3:
								strSubject = UPTranslate.msSUCCESS(notify.company, (notify.Request != null ? notify.Request.description : String.Empty));
								strDefinition = UPTranslate.ndSUCCESS();
								break;
							case 4:
								strSubject = UPTranslate.msFAILURE(notify.company, (notify.Request != null ? notify.Request.description : String.Empty));
								strDefinition = UPTranslate.ndFAILURE();
								break;
							default:
								strSubject = UPTranslate.msNOTIFY(notify.company);
								strDefinition = K2Translate.unknown(false);
								break;
						}
					}
					else
					{
						strSubject = UPTranslate.msNOTIFY(notify.company);
						strDefinition = K2Translate.unknown(false);
					}
					// The body adds the request, task and response sections only when present.
					// Missing counts become 0, missing dates become the current time, and a
					// missing run-at date becomes DateTime.MinValue.
					StringBuilder sb = new StringBuilder(500);
					sb.AppendLine(UPTranslate.mbCompany(notify.company));
					sb.AppendLine();
					sb.AppendLine(UPTranslate.mbNOTIFY((notify.type != null ? notify.type.Value : 0), strDefinition, notify.user, (notify.date.HasValue ? notify.date.Value : DateTime.Now), notify.guid));
					if (notify.Request != null)
					{
						sb.AppendLine();
						sb.AppendLine(UPTranslate.mbREQUEST(notify.Request.description, (notify.Request.runat.HasValue ? notify.Request.runat.Value : DateTime.MinValue), notify.Request.user, (notify.Request.date.HasValue ? notify.Request.date.Value : DateTime.Now), notify.Request.guid));
						if (notify.Request.Task != null)
						{
							sb.AppendLine();
							sb.AppendLine(UPTranslate.mbTASK(notify.Request.Task.description, notify.Request.Task.task, (notify.Request.Task.step.HasValue ? notify.Request.Task.step.Value : 0)));
						}
						if (notify.Response != null)
						{
							sb.AppendLine();
							sb.AppendLine(UPTranslate.mbRESPONSE((notify.Response.date.HasValue ? notify.Response.date.Value : DateTime.Now)));
							if (notify.Response.enddate.HasValue)
							{
								if (notify.Response.date.HasValue)
								{
									// The end-time line needs both dates, with the end later than
									// the start.
									if (notify.Response.enddate.Value > notify.Response.date.Value)
									{
										sb.AppendLine(UPTranslate.mbRESPONSEEND(notify.Response.date.Value, notify.Response.enddate.Value));
									}
								}
							}
							// The records line appears when any of the three counts is set; the
							// others print as 0.
							if (notify.Response.records.HasValue || notify.Response.recordsOK.HasValue || notify.Response.recordsKO.HasValue)
							{
								sb.AppendLine(UPTranslate.mbRESPONSERECORDS((notify.Response.records.HasValue ? notify.Response.records.Value : 0), (notify.Response.recordsOK.HasValue ? notify.Response.recordsOK.Value : 0), (notify.Response.recordsKO.HasValue ? notify.Response.recordsKO.Value : 0)));
							}
							if (String.IsNullOrWhiteSpace(notify.Response.message) == false)
							{
								sb.AppendLine();
								sb.AppendLine(UPTranslate.mbRESPONSEMESSAGE(notify.Response.message));
							}
							if (String.IsNullOrWhiteSpace(notify.Response.log) == false)
							{
								sb.AppendLine();
								sb.AppendLine(UPTranslate.mbRESPONSELOG(notify.Response.log, (notify.Response.logerrors.HasValue ? notify.Response.logerrors.Value : 0), (notify.Response.logwarnings.HasValue ? notify.Response.logwarnings.Value : 0), (notify.Response.logmessages.HasValue ? notify.Response.logmessages.Value : 0)));
							}
						}
					}
					// The to, cc and bcc arrays each hold five entries in the same order: the
					// notification's own address, then the branch-worker, worker, branch and
					// general parameter addresses, with null where a source is missing.
					Task<string> mailResult = this.m_K2Settings.email.Send(new string[] { (notify.eMail != null ? notify.eMail.to : null), (notify.Parameters != null && notify.Parameters.eMailBranchWorker != null ? notify.Parameters.eMailBranchWorker.to : null), (notify.Parameters != null && notify.Parameters.eMailWorker != null ? notify.Parameters.eMailWorker.to : null), (notify.Parameters != null && notify.Parameters.eMailBranch != null ? notify.Parameters.eMailBranch.to : null), (notify.Parameters != null && notify.Parameters.eMail != null ? notify.Parameters.eMail.to : null) }, new string[] { (notify.eMail != null ? notify.eMail.cc : null), (notify.Parameters != null && notify.Parameters.eMailBranchWorker != null ? notify.Parameters.eMailBranchWorker.cc : null), (notify.Parameters != null && notify.Parameters.eMailWorker != null ? notify.Parameters.eMailWorker.cc : null), (notify.Parameters != null && notify.Parameters.eMailBranch != null ? notify.Parameters.eMailBranch.cc : null), (notify.Parameters != null && notify.Parameters.eMail != null ? notify.Parameters.eMail.cc : null) }, new string[] { (notify.eMail != null ? notify.eMail.bcc : null), (notify.Parameters != null && notify.Parameters.eMailBranchWorker != null ? notify.Parameters.eMailBranchWorker.bcc : null), (notify.Parameters != null && notify.Parameters.eMailWorker != null ? notify.Parameters.eMailWorker.bcc : null), (notify.Parameters != null && notify.Parameters.eMailBranch != null ? notify.Parameters.eMailBranch.bcc : null), (notify.Parameters != null && notify.Parameters.eMail != null ? notify.Parameters.eMail.bcc : null) }, null, null, null, strSubject, sb.ToString(), this.m_ServiceLog);
					mailResult.ConfigureAwait(false);
					// Blocks the timer thread until the mail call ends. A failure surfaces as an
					// exception, which the try block in ServiceTimer_Tick catches and logs.
					mailResult.Wait();
					// A blank result counts as not sent, so the row stays and is picked again
					// later.
					bool bResult = !String.IsNullOrWhiteSpace(mailResult.Result);
					if (bResult == true)
					{
						K2ServiceLog.LogInformation(this.m_ServiceLog, null, this.GetType().Name, "SendNotify", mailResult.Result);
					}
					return bResult;
				}
			}
			return false;
		}
		/// <summary>
		/// Handles at most one notification per tick: find, send, and delete on success. The
		/// handler stops its own action first, restarts it only while the service reports Running,
		/// and clears OnTick last, which StopTimers waits on.
		/// </summary>
		private void ServiceTimer_Tick(object sender, EventArgs e)
		{
			if (this.m_ServiceAction != null)
			{
				this.m_ServiceAction.Stop(true);
				if (this.m_LogVerbose == true)
				{
					K2ServiceLog.LogInformation(this.m_ServiceLog, null, this.GetType().Name, "ServiceTimer_Tick", K2Translate.serviceTick());
				}

				if (this.m_Companies.Any() == false)
				{
					K2ServiceLog.LogWarning(this.m_ServiceLog, null, this.GetType().Name, "ServiceTimer_Tick", UPTranslate.noCompany());
				}
				else
				{
					SqlConnection SQLconn = null;
					UPNotify notifyResult = GetFirst(this.m_LastCompany, out SQLconn);
					if (notifyResult != null && SQLconn != null)
					{
						if (this.m_LogVerbose == true)
						{
							K2ServiceLog.LogInformation(this.m_ServiceLog, null, this.GetType().Name, "SendNotify", UPTranslate.sendingNotify(notifyResult.guid, notifyResult.date));
						}

						// Updated before sending, so the next tick starts after this company even
						// if the mail fails.
						this.m_LastCompany = notifyResult.company;
						try
						{
							if (this.SendNotify(notifyResult) == true)
							{
								// The row is matched by user, GUID and, when present, date;
								// without a date the date condition is left out. Blank user or
								// GUID values are sent as empty strings.
								SqlCommand cmdDelete = new SqlCommand("DELETE FROM [UP_OnLine_Notify] WHERE [NotifyUser]=@NotifyUser" + (notifyResult.date.HasValue ? " AND [NotifyDate]=@NotifyDate" : "") + " AND [NotifyGUID]=@NotifyGUID", SQLconn);
								cmdDelete.Parameters.AddWithValue("@NotifyUser", (String.IsNullOrWhiteSpace(notifyResult.user) == false ? notifyResult.user : ""));
								if (notifyResult.date.HasValue)
								{
									// The sortable invariant format, with the milliseconds that
									// DATETIME keeps, matches the stored date, and the configured
									// culture set in Initialize can't change how it is written.
									cmdDelete.Parameters.AddWithValue("@NotifyDate", notifyResult.date.Value.ToString("yyyy-MM-ddTHH:mm:ss.FFF", DateTimeFormatInfo.InvariantInfo));
								}
								cmdDelete.Parameters.AddWithValue("@NotifyGUID", (String.IsNullOrWhiteSpace(notifyResult.guid) == false ? notifyResult.guid : ""));
								cmdDelete.ExecuteNonQuery();
							}
						}
						catch (Exception ex)
						{
							K2ServiceLog.LogException(this.m_ServiceLog, null, this.GetType().Name, "ServiceTimer_Tick", ex);
						}
						SQLconn.Close();
					}
				}
				// Queries the service control manager on each tick. While a stop or pause is
				// pending the status isn't Running, so the timer stays stopped.
				ServiceController svcThis = new ServiceController(ServiceName);
				if (svcThis != null)
				{
					if (svcThis.Status == ServiceControllerStatus.Running)
					{
						this.m_ServiceAction.Start(false);
					}
					svcThis.Dispose();
				}

				this.m_ServiceAction.OnTick = false;
			}
		}

		/// <summary>
		/// Static, so the background task works only from the settings and log it is given. A token
		/// refresh gates the company load and then each company's request. Each company name is
		/// posted as a JSON string to the maintenance endpoint; a non-success status is logged with
		/// the full URL, and an exception is logged before the loop continues.
		/// </summary>
		private static void RunDBMaintenance(UPSettingsAPI UPSettings, K2ServiceLog ServiceLog)
		{
			string strToken;
			if (UPSettings != null)
			{
				if (UPSettings.K2_Server != null)
				{
					if (K2Token.Refresh(UPSettings.K2_Server, out strToken, ServiceLog))
					{
						if (UPSettings.UP_OnLine != null)
						{
							// The flags differ from those StartTimers passes, and no decryption is
							// done here.
							IEnumerable<UPCompany> lstCompanies = UPCompany.Load(UPSettings.UP_OnLine, false, false, ServiceLog);
							if (lstCompanies.Any())
							{
								foreach (UPCompany item in lstCompanies)
								{
									if (K2Token.Refresh(UPSettings.K2_Server, out strToken, ServiceLog))
									{
										HttpClient svcDB = new HttpClient();
										svcDB.BaseAddress = UPSettings.UP_OnLine.Url();
										svcDB.Timeout = UPSettings.UP_OnLine.Timeout(5);
										svcDB.DefaultRequestHeaders.Accept.Clear();
										svcDB.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
										try
										{
											var responseTask = svcDB.PostAsync("api/Notifies/maintenance", new StringContent("\"" + item.company + "\"", Encoding.UTF8, "application/json"));
											responseTask.ConfigureAwait(false);
											responseTask.Wait();
											if (responseTask.Result.IsSuccessStatusCode == false)
											{
												K2ServiceLog.LogAPINotCompleted(ServiceLog, null, "UPNotifyHandler", "RunDBMaintenance", responseTask.Result, svcDB.BaseAddress.ToString() + "api/Notifies/maintenance");
											}
										}
										catch (Exception ex)
										{
											K2ServiceLog.LogException(ServiceLog, null, "UPNotifyHandler", "RunDBMaintenance", ex);
										}
										svcDB.Dispose();
									}
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Runs the maintenance on a separate task, so the handler restarts its timer and clears
		/// OnTick at once. That means StopTimers doesn't wait for a maintenance run still in
		/// progress.
		/// </summary>
		private void MaintenanceTimer_Tick(object sender, EventArgs e)
		{
			if (this.m_MaintenanceAction != null)
			{
				this.m_MaintenanceAction.Stop(true);
				if (this.m_LogVerbose == true)
				{
					K2ServiceLog.LogInformation(this.m_ServiceLog, null, this.GetType().Name, "MaintenanceTimer_Tick", K2Translate.serviceTick());
				}

				Task.Factory.StartNew(() => RunDBMaintenance(this.m_UPSettings, this.m_ServiceLog));

				ServiceController svcThis = new ServiceController(ServiceName);
				if (svcThis != null)
				{
					if (svcThis.Status == ServiceControllerStatus.Running)
					{
						this.m_MaintenanceAction.Start(false);
					}
					svcThis.Dispose();
				}

				this.m_MaintenanceAction.OnTick = false;
			}
		}

		/// <summary> 
		/// Pulire le risorse in uso.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Disposes the designer container only when called from Dispose, not from a finalizer.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary> 
		/// Metodo richiesto per il supporto della finestra di progettazione - non modificare 
		/// il contenuto del metodo utilizzando l'editor di codice.
		/// </summary>
		private void InitializeComponent()
		{
			ServiceName = "UPNotifyHandler";
		}
	}
}
