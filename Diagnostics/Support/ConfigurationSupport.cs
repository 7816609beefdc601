using System;
using System.Collections;
using System.Threading;
using Microsoft.Win32;

namespace Brareza.Diagnostics.Support
{
	/// <summary>
	/// The local installation's configuration, read once from the machine registry and cached.
	/// </summary>
	public sealed class ConfigurationSupport
	{
		public const string RegistryPath = "SOFTWARE\\Brareza\\Diagnostics";

		private static Hashtable configuration;
		private static readonly object sync = new object();

		private ConfigurationSupport()
		{
		}

		/// <summary>
		/// Reads the configuration on a pool thread, so that later calls find it cached.
		/// </summary>
		public static void CacheConfigurationAsync()
		{
			ThreadPool.QueueUserWorkItem(delegate { GetConfiguration(); });
		}

		/// <summary>
		/// The folder the installation lives in, or null when nothing is installed on this machine.
		/// </summary>
		public static string GetInstallationPath()
		{
			return GetConfiguration()["InstallationPath"] as string;
		}

		/// <summary>
		/// The connection string of the installation's database, or null when none is configured.
		/// </summary>
		public static string GetConnectionString()
		{
			return GetConfiguration()["ConnectionString"] as string;
		}

		private static Hashtable GetConfiguration()
		{
			lock (sync)
			{
				if (configuration == null)
				{
					Hashtable values = new Hashtable();
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath, false))
					{
						if (key != null)
						{
							foreach (string name in key.GetValueNames())
							{
								values[name] = key.GetValue(name);
							}
						}
					}
					configuration = values;
				}
				return configuration;
			}
		}
	}
}
