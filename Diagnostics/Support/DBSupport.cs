using System;
using System.Collections;
using System.Data.SqlClient;

namespace Brareza.Diagnostics.Support
{
	/// <summary>
	/// Connections to the installation's database and the names it gives to GUIDs.
	/// </summary>
	public sealed class DBSupport
	{
		private static Hashtable guidNames = new Hashtable();

		private DBSupport()
		{
		}

		/// <summary>
		/// A connection to the installation's database, opened when open is true. Throws when no
		/// database is configured on this machine.
		/// </summary>
		public static SqlConnection CreateConnection(bool open)
		{
			string connectionString = ConfigurationSupport.GetConnectionString();
			if (connectionString == null || connectionString.Length == 0)
			{
				throw new InvalidOperationException("No database is configured on this machine.");
			}

			SqlConnection connection = new SqlConnection(connectionString);
			if (open)
			{
				OpenImpersonated(connection);
			}
			return connection;
		}

		/// <summary>
		/// Opens a connection that uses integrated security as the process's own identity.
		/// </summary>
		public static void OpenImpersonated(SqlConnection connection)
		{
			connection.Open();
		}

		/// <summary>
		/// The names of the items that carry a GUID; answers are cached until ClearGuidCache.
		/// </summary>
		public static string[] GetGuidNames(Guid guid)
		{
			lock (guidNames)
			{
				string[] cached = (string[])guidNames[guid];
				if (cached != null)
				{
					return cached;
				}
			}

			ArrayList names = new ArrayList();
			using (SqlConnection connection = CreateConnection(true))
			using (SqlCommand command = new SqlCommand("SELECT Name FROM Item WHERE Guid = @Guid", connection))
			{
				command.Parameters.AddWithValue("@Guid", guid);
				using (SqlDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						names.Add(reader.GetString(0));
					}
				}
			}

			string[] result = (string[])names.ToArray(typeof(string));
			lock (guidNames)
			{
				guidNames[guid] = result;
			}
			return result;
		}

		public static void ClearGuidCache()
		{
			lock (guidNames)
			{
				guidNames.Clear();
			}
		}
	}
}
