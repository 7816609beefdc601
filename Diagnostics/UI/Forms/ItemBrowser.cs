using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Brareza.Diagnostics.Support;

namespace Brareza.Diagnostics.UI.Forms
{
	/// <summary>
	/// A window showing one item, named by the text its caller hands it (an object id, a GUID):
	/// its columns in the Item table of the installation's database (DBSupport), or the error;
	/// another item can be typed in and fetched.
	/// </summary>
	public class ItemBrowser : Form
	{
		private TextBox itemText;
		private Button fetchButton;
		private TextBox contentText;

		public ItemBrowser( string item )
		{
			ClientSize = new Size( 483, 272 );
			itemText = new TextBox();
			itemText.Location = new Point( 8, 8 );
			itemText.Size = new Size( 384, 21 );
			itemText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

			fetchButton = new Button();
			fetchButton.Location = new Point( 400, 7 );
			fetchButton.Size = new Size( 75, 23 );
			fetchButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			fetchButton.Text = "&Fetch";
			fetchButton.Click += new EventHandler( FetchClick );

			contentText = new TextBox();
			contentText.Location = new Point( 8, 38 );
			contentText.Size = new Size( 467, 226 );
			contentText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			contentText.Multiline = true;
			contentText.ReadOnly = true;
			contentText.BackColor = SystemColors.Window;
			contentText.ScrollBars = ScrollBars.Both;
			contentText.Font = new Font( FontFamily.GenericMonospace, 8.25F );

			Controls.Add( itemText );
			Controls.Add( fetchButton );
			Controls.Add( contentText );
			AcceptButton = fetchButton;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Item Browser";

			FetchItem( item );
		}

		/// <summary>
		/// Shows item and brings the window forward; null leaves the window empty.
		/// </summary>
		public void FetchItem( string item )
		{
			itemText.Text = item != null ? item : string.Empty;
			contentText.Text = itemText.Text.Length == 0 ? string.Empty : ReadItem( itemText.Text );
			Text = item != null ? "Item Browser - " + item : "Item Browser";
			if( Visible )
				Activate();
		}

		/// <summary>
		/// The item's columns, a "name: value" line each, or the error.
		/// </summary>
		private static string ReadItem( string item )
		{
			try
			{
				StringBuilder text = new StringBuilder();
				using( SqlConnection connection = DBSupport.CreateConnection( true ) )
				using( SqlCommand command = new SqlCommand( "SELECT * FROM Item WHERE Guid = @Guid", connection ) )
				{
					command.Parameters.AddWithValue( "@Guid", new Guid( item ) );
					using( SqlDataReader reader = command.ExecuteReader() )
					{
						if( !reader.Read() )
							return "The item " + item + " was not found.";
						for( int c = 0; c < reader.FieldCount; c++ )
							text.Append( reader.GetName( c ) + ": " + Convert.ToString( reader.GetValue( c ) ) + "\r\n" );
					}
				}
				return text.ToString();
			}
			catch( Exception e )
			{
				return "The item " + item + " could not be read: " + e.Message;
			}
		}

		private void FetchClick( object sender, EventArgs e )
		{
			FetchItem( itemText.Text.Trim() );
		}
	}
}
