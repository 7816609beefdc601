/*
 * Typed static accessors store application settings as registry values under one fixed subkey,
 * either machine-wide (global) or for the current user. Each named setting calls a typed Get/Set
 * pair that goes through GetValue and SetValue, and booleans are stored as 0/1 integers. Reads
 * fall back to the supplied default on any failure, and writes swallow all errors. For global
 * settings on a machine with a Wow6432Node branch, writes go to both the plain path and the
 * redirected path, and reads try the redirected path when the plain one is missing.
 */
using System;
using Microsoft.Win32;

namespace Brareza.LogViewer.Framework
{
    public sealed class RegistrySettings
    {
        private RegistrySettings()
        {
        }

        #region Private Data

        public const String RegistryPath = "SOFTWARE\\Brareza\\LogViewer";
        /// <summary>
        /// Mirrors RegistryPath under the 32-bit view; it is used only for global settings and only
        /// when HasWow6432Node is true.
        /// </summary>
        public const String Wow64RegistryPath = "SOFTWARE\\Wow6432Node\\Brareza\\LogViewer";

        #endregion

        #region Framework Settings

        /// <summary>
        /// Enables checking for product updates.
        /// </summary>
        public static bool CheckForUpdates
        {
            get
            {
                // Stored machine-wide (global = true); reads as enabled when the key or value is
                // absent or not an integer.
                return GetBoolean ( "CheckForUpdates", true, true );
            }
            set
            {
                SetBoolean ( "CheckForUpdates", value, true );
            }
        }

        #endregion

        #region Console Settings

        /// <summary>
        /// Enables monitoring of the recent files menu.
        /// </summary>
        public static bool MonitorRecentFiles
        {
            get
            {
                // Per-user setting; it reads as true until a value is written.
                return GetBoolean ( "MonitorRecentFiles", true, false );
            }
            set
            {
                SetBoolean ( "MonitorRecentFiles", value, false );
            }
        }

        #endregion

        #region Log Viewer Settings

        public static bool ZoomOut
        {
            get
            {
                return GetBoolean ( "ZoomOut", true, false );
            }
            set
            {
                SetBoolean ( "ZoomOut", value, false );
            }
        }

        public static int AutoClear
        {
            get
            {
                // Per-user integer; 200000 comes back when the value is absent or unreadable.
                return GetInt32 ( "AutoClear", 200000, false );
            }
            set
            {
                SetInt32 ( "AutoClear", value, false );
            }
        }

        public static int AutoClearSize
        {
            get
            {
                return GetInt32 ( "AutoClearSize", 50000, false );
            }
            set
            {
                SetInt32 ( "AutoClearSize", value, false );
            }
        }

        #endregion

        #region Registry Operations

        /// <summary>
        /// Gets a setting value from registry.
        /// </summary>
        /// <param name="path">The sub key path of the setting.</param>
        /// <param name="defaultValue">The default value of the setting.</param>
        /// <returns>The setting value, if failed it returns the default value.</returns>
        public static object GetValue ( String path, object defaultValue, bool global )
        {
            try
            {
                // global selects HKEY_LOCAL_MACHINE, otherwise HKEY_CURRENT_USER; the key is
                // opened read-only, so reading needs no write access.
                RegistryKey root = global ? Registry.LocalMachine : Registry.CurrentUser;
                using ( RegistryKey key = root.OpenSubKey ( RegistrySettings.RegistryPath, false ) )
                {
                    if ( key == null )
                    {
						// The Wow6432Node fallback applies only when the plain key is absent; if
						// the plain key exists, its value or the default is returned, even if the
						// redirected key holds a different value.
						if ( global && HasWow6432Node )
						{
							using ( RegistryKey wow6432key = Registry.LocalMachine.OpenSubKey ( RegistrySettings.Wow64RegistryPath, false ) )
							{
								if ( wow6432key == null )
								{
									return defaultValue;
								}

								return wow6432key.GetValue ( path, defaultValue );
							}
						}
						else
						{
							return defaultValue;
						}
                    }
                    // RegistryKey.GetValue returns defaultValue when the named value does not
                    // exist in the key.
                    return key.GetValue ( path, defaultValue );
                }
            }
            catch
            {
                // Any exception, such as a security or IO failure while opening the key, yields
                // the default instead of propagating.
                return defaultValue;
            }
        }

        /// <summary>
        /// Sets a setting value to the registry.
        /// </summary>
        /// <param name="path">The sub key path of the setting.</param>
        /// <param name="value">The setting value.</param>
        public static void SetValue ( String path, object value, bool global )
        {
            try
            {
                RegistryKey root = global ? Registry.LocalMachine : Registry.CurrentUser;
                using ( RegistryKey key = root.CreateSubKey ( RegistrySettings.RegistryPath ) )
                {
                    key.SetValue ( path, value );
                }

				// Global writes are repeated under the Wow6432Node path so that both registry
				// views hold the same value; an exception in the first write skips this step and
				// goes straight to the catch.
				if ( global && HasWow6432Node )
				{
					using ( RegistryKey wow6432key = Registry.LocalMachine.CreateSubKey ( RegistrySettings.Wow64RegistryPath ) )
					{
						wow6432key.SetValue ( path, value );
					}
				}
            }
            catch
            {
            }
        }

        public static String GetString ( String path, String defaultValue, bool global )
        {
            try
            {
                // The cast throws when the stored value is not a string, for example a DWORD, and
                // the catch turns that into the default.
                return (String)GetValue ( path, defaultValue, global );
            }
            catch
            {
                return defaultValue;
            }
        }

        public static void SetString ( String path, String value, bool global )
        {
            try
            {
                SetValue ( path, value, global );
            }
            catch
            {
            }
        }

        public static bool GetBoolean ( String path, bool defaultValue, bool global )
        {
            try
            {
                // Booleans are read as integers: the default is passed as 1 or 0, and any non-zero
                // stored value means true. A value stored as another type makes the cast throw,
                // and the default is returned.
                return ( (int)GetValue ( path, defaultValue ? 1 : 0, global ) != 0 );
            }
            catch
            {
                return defaultValue;
            }
        }

        public static void SetBoolean ( String path, bool value, bool global )
        {
            try
            {
                SetValue ( path, value ? 1 : 0, global );
            }
            catch
            {
            }
        }

        public static int GetInt32 ( String path, int defaultValue, bool global )
        {
            try
            {
                return (int)GetValue ( path, defaultValue, global );
            }
            catch
            {
                return defaultValue;
            }
        }

        public static void SetInt32 ( String path, int value, bool global )
        {
            try
            {
                SetValue ( path, value, global );
            }
            catch
            {
            }
        }
		#endregion
		
		#region WOW64 Helpers
		/// <summary>
		/// Cached result of the Wow6432Node probe: 0 means not checked yet, 1 means present, 2
		/// means absent or the probe failed.
		/// </summary>
		private static int hasWow64;
		public static bool HasWow6432Node
		{
			get
			{
				// The probe runs only once; later calls reuse the cached state, so a branch
				// created after the first check is not noticed.
				if ( hasWow64 == 0 )
				{
					try
					{
						using ( RegistryKey wow6432 = Registry.LocalMachine.OpenSubKey ( "SOFTWARE\\Wow6432Node", false ) )
						{
							if ( wow6432 != null )
							{
								hasWow64 = 1;
							}
							else
							{
								hasWow64 = 2;
							}
						}
					}
					catch
					{
						hasWow64 = 2;
					}
				}

				return ( hasWow64 == 1 );
			}
		}
		#endregion
	}
}
