using System;
using Brareza.Diagnostics.Support;

namespace Brareza.Profiling.Framework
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

        public const String RegistryPath = "SOFTWARE\\Brareza\\Profiler";
        public const String Wow64RegistryPath = "SOFTWARE\\Wow6432Node\\Brareza\\Profiler";
        private static readonly RegistryStore store = new RegistryStore ( RegistryPath, Wow64RegistryPath );

        #endregion

        #region Framework Settings

        /// <summary>
        /// Enables checking for product updates.
        /// </summary>
        public static bool CheckForUpdates
        {
            get
            {
                return store.GetBoolean ( "CheckForUpdates", true, true );
            }
            set
            {
                store.SetBoolean ( "CheckForUpdates", value, true );
            }
        }

        /// <summary>
        /// The exit code the last instance recorded; another instance reads it after a remote Wait.
        /// </summary>
        public static int LastExitCode
        {
            get
            {
                return store.GetInt32 ( "LastExitCode", 0, true );
            }
            set
            {
                store.SetInt32 ( "LastExitCode", value, true );
            }
        }

        /// <summary>
        /// The version for which the local services were last restarted.
        /// </summary>
        public static String PendingRestart
        {
            get
            {
                return store.GetString ( "PendingRestart", null, true );
            }
            set
            {
                store.SetString ( "PendingRestart", value, true );
            }
        }

        #endregion

        #region Profiler Settings

        /// <summary>
        /// The connection string of the SQL Server data stores, for the whole machine; empty uses
        /// the installation's database.
        /// </summary>
        public static String ConnectionString
        {
            get
            {
                return store.GetString ( "ConnectionString", null, true );
            }
            set
            {
                store.SetString ( "ConnectionString", value, true );
            }
        }

        public static bool ShowWizardOnStartup
        {
            get
            {
                return store.GetBoolean ( "ShowWizardOnStartup", true, false );
            }
            set
            {
                store.SetBoolean ( "ShowWizardOnStartup", value, false );
            }
        }

        #endregion
	}
}
