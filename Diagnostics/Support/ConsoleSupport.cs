using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Brareza.Diagnostics.Support
{
	/// <summary>
	/// The process console: cursor, size, title, and (on Windows) whether its window shows. A
	/// windowed program has no console until Visible is set; elsewhere the terminal the program
	/// runs in is the console and Visible only records the request.
	/// </summary>
	public sealed class ConsoleSupport
	{
		private static bool visible;

		private ConsoleSupport()
		{
		}

		public static Point CursorPosition
		{
			set { Console.SetCursorPosition( value.X, value.Y ); }
		}

		/// <summary>
		/// The size of the console window in character cells.
		/// </summary>
		public static Size Size
		{
			get { return new Size( Console.WindowWidth, Console.WindowHeight ); }
		}

		public static string Title
		{
			get
			{
				try
				{
					return Console.Title;
				}
				catch( Exception )
				{
					return string.Empty;
				}
			}
			set
			{
				try
				{
					Console.Title = value;
				}
				catch( Exception )
				{
					// No terminal to name (output redirected).
				}
			}
		}

		public static bool Visible
		{
			get
			{
				if( IsWindows )
				{
					IntPtr window = GetConsoleWindow();
					return window != IntPtr.Zero && IsWindowVisible( window );
				}

				return visible;
			}
			set
			{
				if( IsWindows )
				{
					IntPtr window = GetConsoleWindow();
					if( window == IntPtr.Zero )
					{
						if( !value || !AllocConsole() )
						{
							return;
						}
						window = GetConsoleWindow();
					}
					ShowWindow( window, value ? SW_SHOW : SW_HIDE );
				}

				visible = value;
			}
		}

		private static bool IsWindows
		{
			get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
		}

		private const int SW_HIDE = 0;
		private const int SW_SHOW = 5;

		[DllImport( "kernel32.dll" )]
		private static extern IntPtr GetConsoleWindow();

		[DllImport( "kernel32.dll" )]
		private static extern bool AllocConsole();

		[DllImport( "user32.dll" )]
		private static extern bool ShowWindow( IntPtr hWnd, int nCmdShow );

		[DllImport( "user32.dll" )]
		private static extern bool IsWindowVisible( IntPtr hWnd );
	}
}
