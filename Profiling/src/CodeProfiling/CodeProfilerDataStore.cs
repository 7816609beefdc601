/*
 * Abstract base for a store of code-profiling records, where reads go either through a
 * ProfilerDataStoreCache or straight to a subclass's RetrieveRangeNoCache. Every single-item and
 * range read, including the explicit interface versions, ends in Retrieve(index, useCache) or
 * RetrieveRange(index, length, useCache), and the overloads without a flag use the cache. Cache
 * must be assigned before cached reads, IsCached or ClearCache are called, since they dereference
 * it. A running record count is raised by Insert and reset through Clear or SetCount. Static
 * helpers hash text with one shared SHA-1 instance and flatten parameter lists into text.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Brareza.Profiling;

namespace Brareza.Profiling.CodeProfiling
{
    public abstract class CodeProfilerDataStore : ICachingProfilerDataStore, IProfilerDataStore, IDisposable
    {
        private ProfilerDataStoreCache cache;
        /// <summary>
        /// Running total raised by Insert and replaced by SetCount; it is not recomputed from the
        /// backing storage.
        /// </summary>
        private long count = 0;
		/// <summary>
		/// One instance is shared by every store, so GetHash locks on it around each use.
		/// </summary>
		private static SHA1 sha1 = SHA1.Create();

        protected ProfilerDataStoreCache Cache
        {
            get
            {
                return this.cache;
            }

            set
            {
                this.cache = value;
            }
        }
		
        public CodeProfilerData Retrieve ( int index )
        {
            return Retrieve( index, true );
        }

        public CodeProfilerData[] RetrieveRange ( int index, int length )
        {
            return RetrieveRange( index, length, true );
        }

        protected abstract CodeProfilerData[] RetrieveRangeNoCache ( int index, int length );
		
        /// <summary>
        /// Asks the subclass for a range of length 1 and takes its first element, giving null when
        /// the subclass returns null or an empty array.
        /// </summary>
        protected virtual CodeProfilerData RetrieveNoCache(int index)
        {
            CodeProfilerData[] data = RetrieveRangeNoCache( index, 1 );

            if ( data == null || data.Length == 0 )
            {
                return null;
            }

            return data[0];
        }

        public CodeProfilerData Retrieve(int index, bool useCache)
        {
            if  ( useCache )
            {
                return (CodeProfilerData)this.cache.Retrieve(index);
            }
            else
            {
                return RetrieveNoCache(index);
            }
        }
		
        /// <summary>
        /// With the cache, items are read one index at a time until the first null, so the result
        /// can be shorter than length; index 10 and length 5 with a null at 12 yields two items (10
        /// and 11). Without the cache, the subclass result is returned unchanged.
        /// </summary>
        public CodeProfilerData[] RetrieveRange ( int index, int length, bool useCache )
        {
            if  ( useCache )
            {
                ArrayList dataList = new ArrayList();

                for ( int i = 0; i < length; i++ )
                {
                    CodeProfilerData data = (CodeProfilerData)this.cache.Retrieve( index + i );

                    if ( data == null )
                    {
                        break;
                    }

                    dataList.Add( data );
                }	
				
                // The typed ToArray gives a CodeProfilerData array, and an empty list gives an
                // empty array rather than null.
                return (CodeProfilerData[])dataList.ToArray(typeof(CodeProfilerData));
            }
            else
            {
                return RetrieveRangeNoCache( index, length );
            }
        }

        public abstract int EventIDToIndex ( Guid eventID );
        public abstract CodeProfilerData Retrieve ( Guid eventID );
        public abstract CodeProfilerData[] RetrieveChildren ( Guid eventID );
        public abstract CodeProfilerData RetrieveParent ( Guid eventID );

        /// <summary>
        /// UTF-8 encodes the text, takes its SHA-1 digest and renders it as uppercase hex, so any
        /// input gives 40 characters from the 20-byte digest.
        /// </summary>
        protected internal static string GetHash ( string text )
        {
			byte[] data;
			byte[] sha1Data;
			string sha1DataText;

			// The lock keeps two threads from running ComputeHash on the shared instance at the
			// same time.
			Monitor.Enter(sha1);	
			try
			{
				data = Encoding.UTF8.GetBytes( text );
				sha1Data = sha1.ComputeHash( data );
				sha1DataText = ToHexString( sha1Data );
			}
			finally
			{
				Monitor.Exit(sha1);
			}

			return sha1DataText;
        }

        protected internal static string ToHexString ( byte[] data )
        {
            StringBuilder builder = new StringBuilder();

            for( int i = 0; i < data.Length; i++ )
            {
                // X2 writes two uppercase, zero-padded digits per byte, so 10 becomes 0A.
                builder.Append( data[i].ToString( "X2" ) );
            }

            return builder.ToString();
        }
		
        /// <summary>
        /// With no parameters, the base string comes back as is, or empty for null. Otherwise a
        /// non-empty base string takes the first line, then each parameter gets one line "Name:
        /// Value", with every line ending in Environment.NewLine.
        /// </summary>
        protected internal static string ConvertToString ( string baseString, FunctionParameter[] parameters )
        {
            if ( parameters == null || parameters.Length == 0 )
            {
                if ( baseString == null )
                {
                    return string.Empty;
                }
                else
                {
                    return baseString;
                }
            }
            
            StringBuilder builder = new StringBuilder();

            if ( baseString != null && baseString.Length > 0 )
            {
                builder.Append( baseString );
                builder.Append( Environment.NewLine );
            }

            foreach ( FunctionParameter p in parameters )
            {
                builder.Append( p.Name );
                builder.Append( ": " );

                string text = p.Value;

                // Carriage returns and line feeds become the literal markers [\r] and [\n], so a
                // value "a\r\nb" stays on one line as a[\r][\n]b.
                for ( int i = 0; i < text.Length; i++ )
                {
                    char c = text[i];

                    switch ( c )
                    {
                    case '\r':
                        builder.Append( "[\\r]" );
                        break;
                    case '\n':
                        builder.Append( "[\\n]" );
                        break;
                    default:
                        builder.Append( c );
                        break;
                    }
                }

                builder.Append( Environment.NewLine );
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns -1 unless overridden, a value no real child count can take.
        /// </summary>
        public virtual int CountChildren ( Guid eventID )
        {
            return -1;
        }

        public virtual bool IsCached ( int index )
        {
            return this.cache.IsCached( index );
        }
		
        ProfilerData ICachingProfilerDataStore.Retrieve ( int index, bool useCache )
        {
            return Retrieve( index, useCache );
        }
		
        ProfilerData[] ICachingProfilerDataStore.RetrieveRange ( int index, int length, bool useCache )
        {
            return RetrieveRange( index, length, useCache );
        }
		
        public virtual void ClearCache ()
        {
            Cache.ClearCache();
        }

        /// <summary>
        /// Only adds data.Count to the counter; storing the records is left to overrides, which
        /// keep Count in step by calling this.
        /// </summary>
        public virtual void Insert(ICollection data)
        {
            count += data.Count;
        }
		
        ProfilerData IProfilerDataStore.Retrieve ( int index )
        {
            return Retrieve( index, true );
        }

        ProfilerData[] IProfilerDataStore.RetrieveRange ( int index, int length )
        {
            return RetrieveRange( index, length, true );
        }

        /// <summary>
        /// Resets only the counter; the cache is not cleared here.
        /// </summary>
        public virtual void Clear()
        {
            SetCount( 0 );
        }

	    public virtual long Count
	    {
		    get
		    {
			    return count;
		    }
	    }

        protected void SetCount ( long count )
        {
            this.count = count;
        }

        public virtual void Dispose()
        {
            // Any exception from disposing the cache, including a cache that was never set, is
            // swallowed, so Dispose does not throw.
            try
            {
                this.cache.Dispose();
            }
            catch
            {
            }
        }
    }
}
