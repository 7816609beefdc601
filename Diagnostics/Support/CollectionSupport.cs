using System;
using System.Collections;
using System.Reflection;

namespace Brareza.Diagnostics.Support
{
	/// <summary>
	/// Helpers for the framework's collections.
	/// </summary>
	public sealed class CollectionSupport
	{
		private CollectionSupport()
		{
		}

		/// <summary>
		/// Rebuilds a hashtable's buckets in place, so the slots of removed entries are freed.
		/// </summary>
		public static void Rehash( Hashtable table )
		{
			MethodInfo rehash = typeof( Hashtable ).GetMethod( "rehash", BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null );
			if( rehash != null )
			{
				rehash.Invoke( table, null );
			}
		}
	}
}
