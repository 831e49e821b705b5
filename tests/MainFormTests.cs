using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Quake2Handler.Tests
{
	// Drives the program's own window under Xvfb as a user would: show it, click its buttons,
	// answer the boxes it opens.
	public class MainFormTests : IDisposable
	{
		const string Player = "/tmp/my player/player.exe";

		static MainFormTests()
		{
			// Mono keeps HKEY_CLASSES_ROOT under this folder, so no test touches the machine's handler.
			Environment.SetEnvironmentVariable( "MONO_REGISTRY_PATH", Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() ) );
			// The file dialog only accepts a file that exists.
			Directory.CreateDirectory( Path.GetDirectoryName( Player ) );
			File.WriteAllText( Player, "" );
		}

		main form;

		public void Dispose()
		{
			if( form != null )
				form.Dispose();
			Registry.ClassesRoot.DeleteSubKeyTree( "mmsh", false );
		}

		void Show()
		{
			form = new main();
			form.Show();
		}

		T Find<T>( string name ) where T : Control
		{
			return (T) form.Controls.Find( name, true ).Single();
		}

		// Writes the command value as Install does, with a path that has a space in it.
		static void InstallCommand()
		{
			using( RegistryKey key = Registry.ClassesRoot.CreateSubKey( @"mmsh\shell\open\command" ) )
				key.SetValue( "", "\"" + Player + "\" \"%1\"" );
		}

		// Clicks the button and answers the modal box it opens, typing fileName first where one is
		// given; returns the box's caption.
		static string ClickAndAnswer( Button button, string fileName = null )
		{
			string caption = null;
			using( Timer timer = new Timer { Interval = 50 } )
			{
				timer.Tick += delegate
				{
					Form box = Application.OpenForms.Cast<Form>().FirstOrDefault( f => f.Modal );
					if( box == null )
						return;
					timer.Stop();
					caption = box.Text;
					if( fileName != null )
						box.Controls.OfType<ComboBox>().Single( c => c.DropDownStyle == ComboBoxStyle.DropDown ).Text = fileName;
					((Button) box.AcceptButton).PerformClick();
				};
				timer.Start();
				button.PerformClick();
			}
			return caption;
		}

		void AssertEnabled( bool browse, bool install, bool remove )
		{
			Assert.Equal( new[] { browse, install, remove },
				new[] { Find<Button>( "btnBrowse" ).Enabled, Find<Button>( "btnInstall" ).Enabled, Find<Button>( "btnRemove" ).Enabled } );
		}

		[Fact]
		public void StartOpensTheWindow()
		{
			string title = null;
			using( Timer timer = new Timer { Interval = 50 } )
			{
				timer.Tick += delegate
				{
					if( Application.OpenForms.Count == 0 )
						return;
					timer.Stop();
					title = Application.OpenForms[0].Text;
					Application.OpenForms[0].Close();
				};
				timer.Start();
				typeof( main ).GetMethod( "Main", BindingFlags.NonPublic | BindingFlags.Static ).Invoke( null, null );
			}
			Assert.Equal( "mmsh:// Protocol Handler Setup", title );
		}

		[Fact]
		public void LoadShowsNoneOrTheInstalledPath()
		{
			Show();
			Assert.Equal( "(None)", Find<TextBox>( "txtHandler" ).Text );
			AssertEnabled( true, false, false );
			form.Dispose();

			InstallCommand();
			Show();
			Assert.Equal( Player, Find<TextBox>( "txtHandler" ).Text );
			AssertEnabled( false, false, true );
			form.Dispose();

			// An install that stopped before writing the command value still offers Remove.
			using( RegistryKey key = Registry.ClassesRoot.CreateSubKey( @"mmsh\shell\open\command" ) )
				key.DeleteValue( "" );
			Show();
			Assert.Equal( "", Find<TextBox>( "txtHandler" ).Text );
			AssertEnabled( false, false, true );
		}

		[Fact]
		public void BrowseShowsTheChosenFile()
		{
			Show();
			ClickAndAnswer( Find<Button>( "btnBrowse" ), Player );
			Assert.Equal( Player, Find<TextBox>( "txtHandler" ).Text );
			AssertEnabled( true, true, false );
		}

		[Fact]
		public void InstallWritesTheHandler()
		{
			Show();
			ClickAndAnswer( Find<Button>( "btnBrowse" ), Player );
			Assert.Equal( "URL Handler Installed", ClickAndAnswer( Find<Button>( "btnInstall" ) ) );

			using( RegistryKey root = Registry.ClassesRoot.OpenSubKey( "mmsh" ) )
			{
				Assert.Equal( "URL:MMSH Protocol", root.GetValue( "" ) );
				Assert.NotNull( root.GetValue( "URL Protocol" ) );
			}
			using( RegistryKey icon = Registry.ClassesRoot.OpenSubKey( @"mmsh\DefaultIcon" ) )
				Assert.Equal( Player + ",0", icon.GetValue( "" ) );
			using( RegistryKey command = Registry.ClassesRoot.OpenSubKey( @"mmsh\shell\open\command" ) )
				Assert.Equal( "\"" + Player + "\" \"%1\"", command.GetValue( "" ) );
			AssertEnabled( false, false, true );
		}

		[Fact]
		public void RemoveDeletesTheHandlerOrShowsTheError()
		{
			InstallCommand();
			Show();
			Assert.Equal( "URL Handler Removed", ClickAndAnswer( Find<Button>( "btnRemove" ) ) );
			Assert.Null( Registry.ClassesRoot.OpenSubKey( "mmsh" ) );
			Assert.Equal( "(None)", Find<TextBox>( "txtHandler" ).Text );
			AssertEnabled( true, false, false );
			form.Dispose();

			// The key is gone by the time Remove is clicked.
			InstallCommand();
			Show();
			Registry.ClassesRoot.DeleteSubKeyTree( "mmsh" );
			Assert.Equal( "Error", ClickAndAnswer( Find<Button>( "btnRemove" ) ) );
			Assert.Equal( Player, Find<TextBox>( "txtHandler" ).Text );
			AssertEnabled( false, false, true );
		}
	}
}
