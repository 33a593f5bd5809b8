using System.ServiceProcess;

namespace UPNotifyHandlerAPI
{
	static class Program
	{
		/// <summary>
		/// The arguments are the constructor's values in its order: Name, LogSource, LogVerbose,
		/// Culture, K2ServerFolder, UPOnLineFolder, M4GO.
		/// </summary>
		static void Main(string[] args)
		{
			string strName = (args.Length > 0 ? args[0] : "UPNotifyHandler");
			ServiceBase.Run(new UPNotifyHandler(strName, (args.Length > 1 ? args[1] : strName), (args.Length > 2 && bool.Parse(args[2])), (args.Length > 3 ? args[3] : ""), (args.Length > 4 ? args[4] : ""), (args.Length > 5 ? args[5] : ""), (args.Length > 6 && bool.Parse(args[6]))));
		}
	}
}
