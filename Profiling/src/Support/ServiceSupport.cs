/*
 * Stops and starts IIS plus four named Windows services through static methods only. Starting runs
 * iisreset first, then starts each service in a fixed order; stopping also runs iisreset first,
 * then stops the services in the reverse of that order. A service is started or stopped only if it
 * is not already in the wanted state, and each call then waits up to 15 seconds for that state.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace Brareza.Profiling.Support
{
	/// <summary>
	///		Represents a set of methods that allows for stopping and starting of services
	/// </summary>
	internal sealed class ServiceSupport
	{
		/// <summary>
		/// The private constructor keeps the class from being created, so it is used only through
		/// its static methods.
		/// </summary>
		private ServiceSupport()
		{
		}

		/// <summary>
		///		Starts ELM Server down services
		/// </summary>
		public static void StartServices()
		{
			// IIS
			Process iis = Process.Start("iisreset", "/start");
			// WaitForExit has no timeout, so the services are only touched once iisreset has
			// finished.
			iis.WaitForExit();

			ServiceController eee = new ServiceController("AeXSvc");
			if (eee.Status != ServiceControllerStatus.Running)
			{
				eee.Start();
				// WaitForStatus throws a timeout exception if the service is not running within 15
				// seconds, and the services after it are then left as they were.
				eee.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
			}

			ServiceController receiver = new ServiceController("BrarezaReceiverService");
			if (receiver.Status != ServiceControllerStatus.Running)
			{
				receiver.Start();
				receiver.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
			}

			ServiceController dispatcher = new ServiceController("BrarezaClientMsgDispatcher");
			if (dispatcher.Status != ServiceControllerStatus.Running)
			{
				dispatcher.Start();
				dispatcher.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
			}

			ServiceController support = new ServiceController("BrarezaSupportService");
			if (support.Status != ServiceControllerStatus.Running)
			{
				support.Start();
				support.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
			}
		}

		/// <summary>
		///		Stops ELM Server down services
		/// </summary>
		public static void StopServices()
		{
			// IIS
			Process iis = Process.Start("iisreset", "/stop");
			// Stopping waits for iisreset the same way before any service is stopped.
			iis.WaitForExit();

			ServiceController support = new ServiceController("BrarezaSupportService");
			if (support.Status != ServiceControllerStatus.Stopped)
			{
				support.Stop();
				support.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
			}

			ServiceController dispatcher = new ServiceController("BrarezaClientMsgDispatcher");
			if (dispatcher.Status != ServiceControllerStatus.Stopped)
			{
				dispatcher.Stop();
				dispatcher.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
			}

			ServiceController receiver = new ServiceController("BrarezaReceiverService");
			if (receiver.Status != ServiceControllerStatus.Stopped)
			{
				receiver.Stop();
				receiver.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
			}

			ServiceController eee = new ServiceController("AeXSvc");
			if (eee.Status != ServiceControllerStatus.Stopped)
			{
				eee.Stop();
				eee.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
			}
		}

		/// <summary>
		///		Restarts ELM Server down services
		/// </summary>
		public static void RestartServices()
		{
			// The stop sequence must finish before starting begins, so an exception while stopping
			// means nothing is started again.
			StopServices();
			StartServices();
		}
	}
}
