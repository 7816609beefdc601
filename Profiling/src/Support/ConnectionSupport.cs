using System;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Security.Cryptography;
using Microsoft.Win32;
using Brareza.Diagnostics;
using Brareza.Diagnostics.Support;
using Brareza.Profiling.Framework;

namespace Brareza.Profiling.Support
{
	/// <summary>
	/// This static class is used for grabbing an open connection. Grabs for the connection string
	/// from the registry or from the profiling data.
	/// </summary>
	internal sealed class ConnectionSupport
	{
		/// <summary>
		/// This constructor is private because this class is static.
		/// </summary>
		private ConnectionSupport()
		{
		}

		/// <summary>
		/// This method just returns a normal SQLConnection but the database will be open. The connection string is decrypted from the
		/// appropriate location.
		/// </summary>
		/// <returns>A SQLConnection to the database.</returns>
		public static SqlConnection CreateConnection()
		{
			SqlConnection connection;

			string connectionString = RegistrySettings.ConnectionString;
			// An empty or missing stored string falls back to the connection built from the
			// profiling data.
			if (connectionString == null || connectionString.Length == 0)
			{
				connection = DBSupport.CreateConnection(true);
			}
			else
			{
				connection = new SqlConnection(connectionString);

				// The check is case sensitive, so a string spelled with different casing skips the
				// impersonated open and goes straight to a normal open.
				if (connection.ConnectionString.IndexOf("Integrated Security") >= 0)
				{
					// Any failure of the impersonated open is swallowed and a normal open is
					// tried, so an error from that second open is the one the caller sees.
					try
					{
						DBSupport.OpenImpersonated(connection);
					}
					catch
					{
						// Just try to open it normally.
						connection.Open();
					}
				}
				else
				{
					// Just try to open it normally.
					connection.Open();
				}
			}

			// The connection is returned open and the caller owns it and must dispose it.
			return connection;
		}
	}
}
