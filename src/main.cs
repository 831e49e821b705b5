using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using Microsoft.Win32;
using System.Security;
using System.Security.Permissions;

namespace Quake2Handler
{
	public class main : Form
	{
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button btnBrowse;
		private System.Windows.Forms.Button btnInstall;
		private System.Windows.Forms.Button btnRemove;
		private System.Windows.Forms.TextBox txtHandler;
		private System.ComponentModel.Container components = null;

		public main()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Releases the designer component container, then lets the base form dispose its controls.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing ) 
			{
				if( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.txtHandler = new System.Windows.Forms.TextBox();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.btnInstall = new System.Windows.Forms.Button();
			this.btnRemove = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.AddExtension = false;
			this.openFileDialog1.Filter = "VLC Executable Files (*.exe)|*.exe|All Files (*.*)|*.*";
			this.openFileDialog1.Title = "Select VLC Executable";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.txtHandler);
			this.groupBox1.Controls.Add(this.btnBrowse);
			this.groupBox1.Location = new System.Drawing.Point(8, 8);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(320, 48);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Curent mmsh:// URL Handler";
			// 
			// txtHandler
			// 
			this.txtHandler.Location = new System.Drawing.Point(8, 17);
			this.txtHandler.Name = "txtHandler";
			this.txtHandler.ReadOnly = true;
			this.txtHandler.Size = new System.Drawing.Size(224, 21);
			this.txtHandler.TabIndex = 5;
			this.txtHandler.TabStop = false;
			// 
			// btnBrowse
			// 
			this.btnBrowse.Location = new System.Drawing.Point(240, 16);
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.Size = new System.Drawing.Size(75, 23);
			this.btnBrowse.TabIndex = 1;
			this.btnBrowse.Text = "Browse...";
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			// 
			// btnInstall
			// 
			this.btnInstall.Location = new System.Drawing.Point(8, 64);
			this.btnInstall.Name = "btnInstall";
			this.btnInstall.Size = new System.Drawing.Size(112, 23);
			this.btnInstall.TabIndex = 2;
			this.btnInstall.Text = "Install Handler";
			this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
			// 
			// btnRemove
			// 
			this.btnRemove.Location = new System.Drawing.Point(216, 64);
			this.btnRemove.Name = "btnRemove";
			this.btnRemove.Size = new System.Drawing.Size(112, 23);
			this.btnRemove.TabIndex = 3;
			this.btnRemove.Text = "Remove Handler";
			this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
			// 
			// main
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(338, 95);
			this.Controls.Add(this.btnRemove);
			this.Controls.Add(this.btnInstall);
			this.Controls.Add(this.groupBox1);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "main";
			this.Text = "mmsh:// Protocol Handler Setup";
			this.Load += new System.EventHandler(this.main_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// If the code lacks either file-open dialog permission or read and write access to
		/// HKCR\mmsh, it shows a warning and exits without opening the form.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Inspect user permissions before continuing
			if( !SecurityManager.IsGranted ( new FileDialogPermission( FileDialogPermissionAccess.Open ) ) ||
				!SecurityManager.IsGranted ( new RegistryPermission( RegistryPermissionAccess.Read, @"HKEY_CLASSES_ROOT\mmsh" ).Union( new RegistryPermission( RegistryPermissionAccess.Write, @"HKEY_CLASSES_ROOT\mmsh" ) )))
			{
				MessageBox.Show( "Insufficient .NET permissions to run from this location. Please try downloading and running the executable from the local computer or granting permissions with the 'Trust An Assembly' wizard found in '.NET Framework 1.1 Wizards' under control panel / administrative tools.", 
					"Quake2HandlerSetup - Insufficient Permission", MessageBoxButtons.OK, MessageBoxIcon.Warning );

			}
			else
				Application.Run(new main());
		}

		private void main_Load(object sender, System.EventArgs e)
		{
			// Opened read-only. A null result means no handler is registered.
			RegistryKey commandKey = Registry.ClassesRoot.OpenSubKey( @"mmsh\shell\open\command" );
			if( commandKey != null )
			{
				// found it

				string curHandlerExe = (string) commandKey.GetValue("", "");
				// Example: the stored value "\"C:\vlc.exe\" \"%1\"" is cut before " \"%1\"",
				// giving "\"C:\vlc.exe\"", and Trim('"') then gives C:\vlc.exe. A value without
				// that argument only has its quotes trimmed.
				if( curHandlerExe.IndexOf(" \"%1\"") != -1 )
					curHandlerExe = curHandlerExe.Substring(0, curHandlerExe.IndexOf(" \"%1\""));
				curHandlerExe = curHandlerExe.Trim('"');
				// While a handler exists only Remove is usable, so it must be removed before
				// another is installed.
				btnBrowse.Enabled = false;
				btnInstall.Enabled = false;
				btnRemove.Enabled = true;
				txtHandler.Text = curHandlerExe;
				commandKey.Close();
				return;
			}
			txtHandler.Text = "(None)";
			btnBrowse.Enabled = true;
			btnRemove.Enabled = false;
			btnInstall.Enabled = false;
		}

		private void btnRemove_Click(object sender, System.EventArgs e)
		{
			// Remove HKEYCLASSES_ROOT\mmsh
			try
			{
				// Deletes mmsh with all its subkeys. If this throws, the catch below leaves the UI
				// unchanged.
				Registry.ClassesRoot.DeleteSubKeyTree( "mmsh" );

				// Reset the UI
				txtHandler.Text = "(None)";
				btnBrowse.Enabled = true;
				btnRemove.Enabled = false;
				btnInstall.Enabled = false;

				MessageBox.Show( "mmsh:// URL protocol handler removed.", "URL Handler Removed", MessageBoxButtons.OK, MessageBoxIcon.Information );

			}
			catch( Exception ex )
			{
				MessageBox.Show( "Unable to delete HKEY_CLASSES_ROOT\\mmsh. Please check you have administrator privileges.\r\n\r\n" + ex.Message, 
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning );
			}
		}

		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			// Cancelling leaves the text and buttons as they were.
			DialogResult diagRes = openFileDialog1.ShowDialog();
			if( diagRes == DialogResult.OK )
			{
				// OK button
				string filename = openFileDialog1.FileName;

				// This is the one place Install is enabled, so btnInstall_Click can rely on
				// txtHandler holding a chosen path.
				btnBrowse.Enabled = true;
				btnInstall.Enabled = true;
				btnRemove.Enabled = false;
				txtHandler.Text = filename;
			}

		}

		/// <summary>
		/// Creates or opens HKCR\keyName and closes it at once. It shows the error and returns
		/// false so the caller can stop.
		/// </summary>
		private bool CreateKey( string keyName )
		{
			// Create which ever hierachy is required
			try
			{
				RegistryKey regkey = Registry.ClassesRoot.CreateSubKey(keyName);
				regkey.Close();
			}
			catch( Exception ex)
			{
				MessageBox.Show( "Unable to create " + keyName + ". Please check you have administrator privileges.\r\n\r\n" + ex.Message, 
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning );
				return false;
			}
			return true;
		}

		private void btnInstall_Click(object sender, System.EventArgs e)
		{
			string handlerExe = txtHandler.Text;

			// Create root
			if( !CreateKey( "mmsh" ) )
				return;

			// DefaultIcon
			if( !CreateKey( "mmsh\\DefaultIcon" ) )
				return;

			// shell
			if( !CreateKey( "mmsh\\shell" ) )
				return;

			// open
			if( !CreateKey( "mmsh\\shell\\open" ) )
				return;

			// command
			if( !CreateKey( "mmsh\\shell\\open\\command" ) )
				return;

			// Keys are created parent first. An early return keeps whichever keys were already
			// made.
			try
			{
				// The key is opened writable because SetValue needs write access. The "URL
				// Protocol" value marks the key as a URL scheme for the shell.
				RegistryKey regkey = Registry.ClassesRoot.OpenSubKey("mmsh", true);
				regkey.SetValue( "", "URL:MMSH Protocol" );
				regkey.SetValue( "URL Protocol", "http://en.wikipedia.org/wiki/VLC" );
				regkey.Close();

				regkey = Registry.ClassesRoot.OpenSubKey("mmsh\\DefaultIcon", true);
				// ",0" selects the first icon resource in the executable.
				regkey.SetValue( "", handlerExe + ",0" );
				regkey.Close();

				regkey = Registry.ClassesRoot.OpenSubKey("mmsh\\shell\\open\\command", true);
				// Produces the "\"path\" \"%1\"" form that main_Load parses back. The shell
				// substitutes %1 with the clicked URL.
				regkey.SetValue( "", "\"" + handlerExe + "\" \"%1\"" );
				regkey.Close();

				// Matches the state main_Load sets when a handler is found.
				btnBrowse.Enabled = false;
				btnInstall.Enabled = false;
				btnRemove.Enabled = true;

				MessageBox.Show( "mmsh:// URL protocol handler installed.", "URL Handler Installed", MessageBoxButtons.OK, MessageBoxIcon.Information );

			}
			catch( Exception ex)
			{
				MessageBox.Show( "mmsh:// URL protocol handler installation failed.\r\n\r\nPlease check you have administrator privileges.\r\n\r\n" + ex.Message, 
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning );
			}
		}
	}
}
