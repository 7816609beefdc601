using System;
using Brareza.Diagnostics.Support;

namespace Brareza.LogViewer.Framework
{
    /// <summary>
    /// Holds only static members; the private constructor prevents instances.
    /// </summary>
    public sealed class RegistrySettings
    {
        private RegistrySettings()
        {
        }

        #region Private Data

        public const String RegistryPath = "SOFTWARE\\Brareza\\LogViewer";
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
                // CheckForUpdates is stored machine-wide under LocalMachine, while the other
                // settings are stored per user.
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
        /// The registry work is Brareza.Diagnostics' RegistryStore, which the Profiler's settings use too.
        /// </summary>
        private static readonly RegistryStore store = new RegistryStore ( RegistryPath, Wow64RegistryPath );

        /// <summary>
        /// Gets a setting value from registry.
        /// </summary>
        /// <param name="path">The sub key path of the setting.</param>
        /// <param name="defaultValue">The default value of the setting.</param>
        /// <returns>The setting value, if failed it returns the default value.</returns>
        public static object GetValue ( String path, object defaultValue, bool global )
        {
            return store.GetValue ( path, defaultValue, global );
        }

        /// <summary>
        /// Sets a setting value to the registry.
        /// </summary>
        /// <param name="path">The sub key path of the setting.</param>
        /// <param name="value">The setting value.</param>
        public static void SetValue ( String path, object value, bool global )
        {
            store.SetValue ( path, value, global );
        }

        public static String GetString ( String path, String defaultValue, bool global )
        {
            return store.GetString ( path, defaultValue, global );
        }

        public static void SetString ( String path, String value, bool global )
        {
            store.SetString ( path, value, global );
        }

        public static bool GetBoolean ( String path, bool defaultValue, bool global )
        {
            return store.GetBoolean ( path, defaultValue, global );
        }

        public static void SetBoolean ( String path, bool value, bool global )
        {
            store.SetBoolean ( path, value, global );
        }

        public static int GetInt32 ( String path, int defaultValue, bool global )
        {
            return store.GetInt32 ( path, defaultValue, global );
        }

        public static void SetInt32 ( String path, int value, bool global )
        {
            store.SetInt32 ( path, value, global );
        }
		#endregion
		
		#region WOW64 Helpers
		public static bool HasWow6432Node
		{
			get { return RegistryStore.HasWow6432Node; }
		}
		#endregion
	}
}
