/*
 * Connects to a remote log source over TCP, negotiates whatever the server's header asks for, and
 * then raises NewData for each message received. The constructor runs Connect and starts two
 * background threads only if Connect succeeds. ReceiveData reads messages into a shared queue, and
 * ProcessData drains the queue and raises events, so a slow handler does not stall the socket. A
 * receive failure closes the feed and raises Error.
 */
using System;
using System.Collections;
using System.Data;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;

namespace Brareza.LogViewer {
	public class LogFeed : IDisposable
	{
		Queue dataQueue = new Queue();

		PriorityFilter filter;

		System.Threading.Thread receiveThread;
		System.Threading.Thread processThread;

		bool passwordProtected;

		System.IO.Stream stream;
		System.Net.Sockets.TcpClient client;
		System.Security.Cryptography.SymmetricAlgorithm cryptoAlgorithm;

		String remoteHost;
		int remotePort;
		String password;

		public LogFeed ( String remoteHost, int remotePort, String password, PriorityFilter filter )
		{
			this.remoteHost = remoteHost;
			this.remotePort = ( remotePort == -1 ) ? 7849 : remotePort;
			this.password = password;
			this.filter = filter;
			try
			{
				Connect ();
			}
			catch
			{
				// Connect may fail after opening some resources, so whichever were created are
				// released before the exception is rethrown; no threads exist yet at this point.
				if ( this.stream != null )
				{
					this.stream.Close ();
				}
				if ( this.client != null )
				{
					this.client.Close ();
				}
				if ( this.cryptoAlgorithm != null )
				{
					this.cryptoAlgorithm.Clear ();
				}
				throw;
			}
			receiveThread = new Thread ( new ThreadStart ( ReceiveData ) );
			receiveThread.IsBackground = true;
			receiveThread.Start ();
			processThread = new Thread ( new ThreadStart ( ProcessData ) );
			processThread.IsBackground = true;
			processThread.Start ();
		}

		public PriorityFilter Filter
		{
			get
			{
				return filter;
			}
		}

		public bool Active
		{
			get
			{
				lock ( this )
				{
					return ( receiveThread != null );
				}
			}
		}

		public bool Encrypted
		{
			get
			{
				return ( this.cryptoAlgorithm != null );
			}
		}

		public bool PasswordProtected
		{
			get
			{
				return passwordProtected;
			}
		}

		protected virtual void ReceiveData ()
		{
			try
			{
				while ( true )
				{
					byte[] data = LogFeedSource.ReceiveMessage ( this.stream, this.cryptoAlgorithm );

					lock ( this.dataQueue.SyncRoot )
					{
						this.dataQueue.Enqueue ( data );
						// Wakes ProcessData if it is blocked waiting for the queue to fill.
						Monitor.PulseAll ( this.dataQueue.SyncRoot );
					}
				}
			}
			catch ( Exception ex )
			{
				// A deliberate Close from another thread aborts this one. The abort is ignored
				// here, so that case does not also raise Error.
				if ( !( ex is System.Threading.ThreadAbortException ) )
				{
					Close ();
					OnError ();
				}
			}
		}

		private void ProcessData ()
		{
			while ( true )
			{
				byte[] data;

				lock ( this.dataQueue.SyncRoot )
				{
					while ( this.dataQueue.Count == 0 )
					{
						Monitor.Wait ( this.dataQueue.SyncRoot );
					}
					data = (byte[])this.dataQueue.Dequeue ();
				}

				try
				{
					// Handlers run outside the queue lock, so ReceiveData can keep enqueueing. An
					// exception from a handler is swallowed, so one bad message does not stop
					// processing.
					OnNewData ( data );
				}
				catch
				{
					System.Threading.Thread.Sleep ( 0 );
				}
			}
		}

		protected System.IO.Stream Stream
		{
			get
			{
				return this.stream;
			}
		}

		protected System.Net.Sockets.TcpClient Client
		{
			get
			{
				return this.client;
			}
		}

		protected System.Security.Cryptography.SymmetricAlgorithm CryptoAlgorithm
		{
			get
			{
				return this.cryptoAlgorithm;
			}
		}

		protected virtual void Connect ()
		{
			this.client = new System.Net.Sockets.TcpClient ( remoteHost, remotePort );
			this.stream = this.client.GetStream ();

			// Read feed mode header.
			byte[] modeBytes = LogFeedSource.ReadByteArray ( this.stream );
			// Header bytes: [0] is the protocol version, which must be 0 or 1; [1] is non-zero for
			// an encrypted feed; [2] is non-zero when a password is required.
			if ( modeBytes.Length < 3 || modeBytes[0] > 1 )
			{
				throw new System.IO.IOException ( "Incompatible feed protocol. Version: " + modeBytes[0] );
			}
			bool encrypted = !( modeBytes[1] == 0 );

			bool passworded = !( modeBytes[2] == 0 );

			// Do negotiation, if needed.
			if ( encrypted )
			{
				// Send key.
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider ( 1024 );
				// Only the public half of a fresh 1024-bit key pair is sent, as XML in UTF-8; the
				// private half stays here to unwrap the session key and IV.
				String rsaKey = rsa.ToXmlString ( false );
				byte[] rsaKeyBytes = Encoding.UTF8.GetBytes ( rsaKey );

				LogFeedSource.WriteByteArray ( this.stream, rsaKeyBytes );

				// Receive AES key and IV.
				byte[] encryptedKey = LogFeedSource.ReadByteArray ( this.stream );
				byte[] encryptedIV = LogFeedSource.ReadByteArray ( this.stream );

				byte[] decryptedKey = rsa.Decrypt ( encryptedKey, false );
				byte[] decryptedIV = rsa.Decrypt ( encryptedIV, false );

				RijndaelManaged aes = new RijndaelManaged ();
				aes.KeySize = 256;
				aes.Key = decryptedKey;
				aes.IV = decryptedIV;
				this.cryptoAlgorithm = aes;
			}
			else
			{
				this.cryptoAlgorithm = null;
			}

			// The password goes through the negotiated cipher when there is one. Any failure while
			// reading the reply is reported as an invalid password, and PasswordProtected becomes
			// true only after the reply arrives.
			if ( passworded )
			{
				if ( this.password == null )
				{
					throw new System.IO.IOException ( "Feed is password protected." );
				}

				// Authenticate.
				LogFeedSource.SendString ( this.stream, this.password, this.cryptoAlgorithm );

				// Wait for authenticated message.
				try
				{
					LogFeedSource.ReceiveMessage ( this.stream, this.cryptoAlgorithm );
				}
				catch
				{
					throw new System.IO.IOException ( "Invalid password." );
				}

				this.passwordProtected = true;
			}
		}

		public String RemoteHost
		{
			get
			{
				return remoteHost;
			}
		}

		public int RemotePort
		{
			get
			{
				return remotePort;
			}
		}

		#region LogFeed Events

		public event NewDataEventHandler NewData;

		public event EventHandler Error;

		#endregion

		#region Event Invokers

		String remoteHostString;

		protected virtual void OnNewData ( byte[] data )
		{
			// This function does not have to be synchonized since it is called
			// from the process thread only.

			if ( this.remoteHostString == null )
				this.remoteHostString = remoteHost + remotePort.ToString ();

			NewDataEventHandler newData = NewData;
			if ( newData != null )
			{
				newData ( this, data, this.remoteHostString );
			}
		}

		protected virtual void OnError ()
		{
			EventHandler error = Error;
			if ( error != null )
			{
				error ( this, EventArgs.Empty );
			}
		}

		#endregion

		#region Cleanup

		public virtual void Close ()
		{
			lock ( this )
			{
				if ( receiveThread != null )
				{
					// Close can run on the receive thread after a read failure, and that thread
					// must not abort itself. The fields are nulled either way, so Active turns
					// false and a repeated Close skips the aborts.
					if ( receiveThread != Thread.CurrentThread )
					{
						receiveThread.Abort ();
					}
					receiveThread = null;
				}
				if ( this.processThread != null )
				{
					if ( this.processThread != Thread.CurrentThread )
					{
						this.processThread.Abort ();
					}
					this.processThread = null;
				}
				if ( this.stream != null )
				{
					this.stream.Close ();
				}
				if ( this.client != null )
				{
					this.client.Close ();
				}
				if ( this.cryptoAlgorithm != null )
				{
					this.cryptoAlgorithm.Clear ();
				}
			}
		}

		void IDisposable.Dispose ()
		{
			Close ();
		}

		#endregion
	}
}
