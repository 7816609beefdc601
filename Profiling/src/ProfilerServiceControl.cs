/*
 * Forwards Start, Stop, Shutdown and Wait to a remote IProfilerServiceControl reached through .NET
 * remoting at the given URL. The proxy is resolved lazily on the first call and cached afterwards.
 * If the lookup fails, that call throws.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;

using Brareza.Diagnostics.Support;
using Brareza.Profiling;

namespace Brareza.Profiling
{
	public class ProfilerServiceControl: IProfilerServiceControl
	{
		private string remoteUrl;
		private IProfilerServiceControl remoteServiceControl;

		public ProfilerServiceControl(string remoteUrl)
		{
			this.remoteUrl = remoteUrl;
		}

		public string RemoteUrl { get { return this.remoteUrl; } }

		private IProfilerServiceControl Discover()
		{
			try
			{
				// Activator.GetObject creates a proxy without contacting the server, so an
				// unreachable service only fails once a forwarded method is invoked.
				return (IProfilerServiceControl)Activator.GetObject(typeof(IProfilerServiceControl), this.remoteUrl);
			}catch{}

			return null;
		}

		protected IProfilerServiceControl RemoteServiceControl
		{
			get { return this.remoteServiceControl; }
		}

		protected virtual void EnsureDiscovered()
		{
			// Once a proxy is cached it is reused, and Discover is not called again.
			if(this.remoteServiceControl != null) return;
			this.remoteServiceControl = this.Discover();
			if(this.remoteServiceControl == null)
			{
				throw new Exception("Unable to locate remote service.");
			}
		}

		public virtual void Start()
		{
			this.EnsureDiscovered();
			this.remoteServiceControl.Start();
		}

		public virtual void Stop()
		{
			this.EnsureDiscovered();
			this.remoteServiceControl.Stop();
		}

		public virtual void Shutdown()
		{
			this.EnsureDiscovered();
			this.remoteServiceControl.Shutdown();
		}

		public virtual void Wait()
		{
			this.EnsureDiscovered();
			this.remoteServiceControl.Wait();
		}
	}
}
