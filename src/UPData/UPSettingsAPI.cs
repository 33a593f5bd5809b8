/*
 * Maps the UP On-Line settings onto typed sections through K2SettingsAPI.Load, with helpers that
 * turn the url and timeout into Uri and TimeSpan values.
 */
using System;
using System.Collections.Generic;
using K2Data;

namespace UPData
{
	/// <summary>
	/// The UP On-Line settings: the main JSON file with the custom file laid over it.
	/// </summary>
	public class UPSettingsAPI
	{
		public K2_Server K2_Server;
		public UP_OnLine UP_OnLine;
		public NotifyHandler NotifyHandler;
		/// <summary>
		/// The initializer keeps this section a non-null object when the files leave it out.
		/// </summary>
		public RequestHandler RequestHandler = new RequestHandler();

		public static UPSettingsAPI Load(string mainFile, string customFile, bool standard, K2ServiceLog log)
		{
			return K2SettingsAPI.Load<UPSettingsAPI>(mainFile, customFile, log);
		}
	}

	public class UP_OnLine
	{
		public string url;
		public double? timeout;
		public List<UPCompany> companies;

		public Uri Url()
		{
			// A relative or malformed url throws here.
			return new Uri(this.url);
		}

		public TimeSpan Timeout(int defaultMinutes)
		{
			// For example, timeout null with default 30 gives 30 minutes, and 1.5 gives 90
			// seconds.
			return TimeSpan.FromMinutes(this.timeout ?? defaultMinutes);
		}
	}

	public class NotifyHandler
	{
		public double? serviceseconds;
		public double? firstserviceseconds;
		public double? checkminutes;
		public double? maintenanceminutes;
	}

	public class RequestHandler
	{
		public int? checks;
	}
}
