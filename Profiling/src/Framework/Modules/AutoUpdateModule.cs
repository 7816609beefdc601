/*
 * Asks an update service for updates to the running assembly's product. It then either installs
 * the first update silently or shows a wizard. The result tells the caller whether an update was
 * installed or a restart is required. The constructor starts caching configuration asynchronously.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Brareza.Diagnostics;
using Brareza.Diagnostics.AutoUpdate;
using Brareza.Diagnostics.Support;
using Brareza.Diagnostics.UI.Forms;

using Brareza.Profiling.Framework;

namespace Brareza.Profiling.Framework.Modules
{
	public class AutoUpdateModule
	{
		public const string ModuleName = "AutoUpdate";

		public AutoUpdateModule()
		{
			ConfigurationSupport.CacheConfigurationAsync();
		}

		public virtual bool CheckForUpdates(bool automated, bool forceUI)
		{
			try
			{
				string assemblyName;
				// The pointer size in bytes times 8 gives the process bitness. An 8-byte IntPtr
				// gives 64 and selects the 64-bit product name; any other size uses the other
				// name.
				int archBits = Marshal.SizeOf(typeof(IntPtr)) * 8;

				if(archBits == 64)
				{
					assemblyName = "Diagnostics64";
				}
				else
				{
					assemblyName = "Diagnostics";
				}

				Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
				AutoUpdateWizardForm wnd;
				// When forceUI is set, the service query is skipped and the wizard opens without a
				// prefetched update list.
				if(!forceUI)
				{
					UpdateService updateService = new UpdateService();
					UpdateDescriptor[] updates = updateService.GetUpdates(assemblyName, currentVersion);
					if(updates != null && updates.Length > 0)
					{
						// Automated mode fetches and installs only updates[0], shows no UI, and
						// returns true.
						if(automated)
						{
							// Install the update in the background.
							string installerPath = updateService.RetrieveUpdate(updates[0], null);
							updateService.InstallUpdate(installerPath);
							return true;
						}

						wnd = new AutoUpdateWizardForm(assemblyName, currentVersion, updates);
					}
					else
					{
						// When there are no updates, the method returns false without showing any
						// UI.
						return false;
					}
				}
				else
				{
					wnd = new AutoUpdateWizardForm(assemblyName, currentVersion);
				}
				
				wnd.ShowDialog(null);

				return wnd.RestartRequired;
			}
			catch(Exception exc)
			{
				Trace.WriteLine("Failed to check for updates.");
				Trace.WriteLine(exc.ToString());
			}

			return false;
		}
	}
}
