// Stand-in, off Windows only, for System.ServiceProcess.ServiceController, whose Status Mono leaves
// unimplemented on Linux: a service is Running while its mono-service lock file /tmp/<name>.lock
// exists, else Stopped.
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;

public class ServiceController : Component
{
	private readonly string m_Name;

	public ServiceController(string name)
	{
		this.m_Name = name;
	}

	public ServiceControllerStatus Status
	{
		get
		{
			return File.Exists(Path.Combine("/tmp", this.m_Name + ".lock")) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
		}
	}
}
