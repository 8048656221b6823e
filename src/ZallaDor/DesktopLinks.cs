/*
 * Builds the MimeRio install paths and shortcut paths, and creates or removes the shortcuts
 * through ShellLinkPlus. The install paths sit under local app data, with a download subfolder,
 * plus a separate common app data folder. Each shortcut launches the installer stub with "-f" and
 * carries a fixed app user model ID and the icon file. Each path property appends a constant
 * suffix to a special folder path or to RootDirectory, so derived paths reuse RootDirectory's
 * cached value. CheckLinkAppIds ties the parts together: it writes the embedded icon if missing,
 * then rebuilds any existing shortcut whose app ID differs.
 */
using System;
using System.IO;
using ShellLinkPlus;

namespace ZallaDor
{
	/// <summary>
	/// Static helpers that build MimeRio paths once and cache them for the process. Failing
	/// methods return false and store the message in Error. Error is never cleared on success, so
	/// it holds the last failure.
	/// </summary>
	public class DesktopLinks
	{
		/// <summary>
		/// Path caches stay null until their property is first read; after that they are reused and
		/// not recomputed while the process runs.
		/// </summary>
		static string _desktoplink;
		static string _rootdir;
		static string _startmenulink;
		static string _installerstub;
		static string _iconpath;
		static string _error;
		static string _downloaddir;
		static string _programdatafolder;
		static string _startmenusubfolder;
		static string _startmenusublink;

		/// <summary>
		/// Suffixes carry a leading backslash because they are joined by plain concatenation, for
		/// example "C:\Users\name\AppData\Local" plus "\MimeRio" gives
		/// "C:\Users\name\AppData\Local\MimeRio".
		/// </summary>
		public const string c_MimeRioDirectory = "\\MimeRio";
		public const string c_MimeRioLinkFileName = "\\MimeRio.lnk";
		public const string c_ZallaDorStub = "\\ZallaDor.exe";
		public const string c_MimeRioIconName = "\\MimeRio.ico";
		public const string c_MimeRioApplicationName = "MimeRio Application";
		public const string c_MimeRioUserModelID = "MimeRio.MimeRio";
		public const string c_MimeRioDownloadDir = "\\download";


		public static string RootDirectory
		{
			get
			{
				if (String.IsNullOrEmpty(_rootdir)) {
					_rootdir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
					_rootdir += c_MimeRioDirectory;
				}

				return _rootdir;
			}
		}

		public static string DownloadDirectory
		{
			get
			{
				if (String.IsNullOrEmpty(_downloaddir)) {
					// Built on RootDirectory, so the result is the local app data folder plus
					// "\MimeRio\download".
					_downloaddir = RootDirectory;
					_downloaddir += c_MimeRioDownloadDir;
				}

				return _downloaddir;
			}
		}

		public static string ProgramDataDirectory
		{
			get
			{
				if (String.IsNullOrEmpty(_programdatafolder))
				{
					// CommonApplicationData is shared by all users, unlike RootDirectory, which is
					// per user.
					_programdatafolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
					_programdatafolder += c_MimeRioDirectory;
				}

				return _programdatafolder;
			}
		}


		public static string DesktopLink
		{
			get
			{
				if (String.IsNullOrEmpty(_desktoplink))
				{
					_desktoplink = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
					_desktoplink += c_MimeRioLinkFileName;
				}

				return _desktoplink;
			}
		}

		public static string StartMenuLink
		{
			get
			{
				if (String.IsNullOrEmpty(_startmenulink))
				{
					_startmenulink = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
					_startmenulink += c_MimeRioLinkFileName;
				}

				return _startmenulink;
			}
		}


		public static string InstallerStub
		{
			get
			{
				if (String.IsNullOrEmpty(_installerstub))
				{
					_installerstub = RootDirectory;
					_installerstub += c_ZallaDorStub;
				}

				return _installerstub;
			}
		}

		public static string IconPath
		{
			get
			{
				if (String.IsNullOrEmpty(_iconpath))
				{
					_iconpath = RootDirectory;
					_iconpath += c_MimeRioIconName;
				}

				return _iconpath;
			}
		}

		public static string Error
		{
			get
			{
				// A caller gets an empty string rather than null when no failure has been
				// recorded.
				if (String.IsNullOrEmpty(_error))
					return "";

				return _error;
			}
		}

		public static bool CreateDesktopLink()
		{
			try
			{
				// The delete result is ignored; if it fails, its message stays in Error even when
				// the save below succeeds and true is returned.
				DeleteDesktopLink();

				ShellLinkPlus.ShellLink link = new ShellLink();
				link.TargetPath = InstallerStub;
				link.WorkingDirectory = RootDirectory;
				// CreateStartMenuLink and CreateStartMenuSubLinks set these same properties.
				// CheckLinkAppIds compares only the app ID, so changing the target, arguments or
				// icon here won't rebuild existing shortcuts.
				link.Arguments = "-f";
				link.IconPath = IconPath;
				link.Description = c_MimeRioApplicationName;
				link.AppUserModelID = c_MimeRioUserModelID;
				link.Save(DesktopLink);
			}
			catch (Exception error)
			{
				_error = error.Message;
				return false;
			}

			return true;
		}

		public static bool CreateStartMenuLink()
		{
			try
			{
				DeleteStartMenuLink();

				ShellLinkPlus.ShellLink link = new ShellLink();
				link.TargetPath = InstallerStub;
				link.WorkingDirectory = RootDirectory;
				link.Arguments = "-f";
				link.IconPath = IconPath;
				link.Description = c_MimeRioApplicationName;
				link.AppUserModelID = c_MimeRioUserModelID;
				link.Save(StartMenuLink);
			}
			catch (Exception error)
			{
				_error = error.Message;
				return false;
			}

			return true;
		}

		public static bool DeleteSubMenuLinks()
		{
			// A missing subfolder means there is nothing to remove, so this counts as success.
			if (!Directory.Exists(StartMenuSubDirectory))
				return true;

			if (File.Exists(StartMenuSubLink))
			{
				try
				{
					// A failure here is swallowed. The non-recursive Directory.Delete below then
					// throws on the still-populated folder and reports the fixed message.
					File.Delete(StartMenuSubLink);
				}
				catch
				{

				}
			}
			try
			{
				// Without the recursive flag this throws if the folder holds any entry, including
				// files other than the MimeRio link.
				Directory.Delete(StartMenuSubDirectory);
			}
			catch (Exception)
			{
				_error = "Could not delete sub start menu";
				return false;
			}

			return true;
		}

		public static string StartMenuSubDirectory
		{
			get
			{
				if (String.IsNullOrEmpty(_startmenusubfolder))
				{
					_startmenusubfolder = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
					_startmenusubfolder += c_MimeRioDirectory;
				}

				return _startmenusubfolder;
			}
		}

		public static string StartMenuSubLink
		{
			get
			{
				if (String.IsNullOrEmpty(_startmenusublink))
				{
					_startmenusublink = StartMenuSubDirectory;
					_startmenusublink += c_MimeRioLinkFileName;
				}

				return _startmenusublink;
			}
		}



		public static bool CreateStartMenuSubLinks()
		{
			try
			{
				// The result is ignored; if the folder could not be removed, it still exists and
				// is reused by the check below.
				DeleteSubMenuLinks();

				if (!Directory.Exists(StartMenuSubDirectory))
				{
					Directory.CreateDirectory(StartMenuSubDirectory);
				}
				ShellLinkPlus.ShellLink link = new ShellLink();
				link.TargetPath = InstallerStub;
				link.WorkingDirectory = RootDirectory;
				link.Arguments = "-f";
				link.IconPath = IconPath;
				link.Description = c_MimeRioApplicationName;
				link.AppUserModelID = c_MimeRioUserModelID;
				link.Save(StartMenuSubLink);
			}
			catch (Exception error)
			{
				_error = error.Message;
				return false;
			}

			return true;
		}


		public static bool DeleteDesktopLink()
		{
			try
			{
				if (File.Exists(DesktopLink))
				{
					File.Delete(DesktopLink);
				}
			}
			catch (Exception error)
			{
				_error = error.Message;
				return false;
			}

			return true;
		}



		public static bool DeleteStartMenuLink()
		{
			try
			{
				if (File.Exists(StartMenuLink))
				{
					File.Delete(StartMenuLink);
				}
			}
			catch (Exception error)
			{
				_error = error.Message;
				return false;
			}

			return true;
		}

		public static bool DeleteInstallerStub()
		{
			try
			{
				if (File.Exists(InstallerStub))
				{
					File.Delete(InstallerStub);
				}
			}
			catch (Exception error)
			{
				_error = error.Message;
				return false;
			}

			return true;
		}

		public static bool DeleteIcon()
		{
			try
			{
				if (File.Exists(IconPath))
				{
					File.Delete(IconPath);
				}
			}
			catch (Exception error)
			{
				_error = error.Message;
				return false;
			}

			return true;
		}

		public static bool PinDesktopLink()
		{
			return true;
		}

		public static bool UnPinDesktopLink()
		{
			return true;
		}

		public static bool CheckLinkAppIds()
		{
			try
			{
				// An existing icon is left untouched. A false return here is ignored, and
				// CreateIcon never writes Error.
				CreateIcon(false);   // Make sure icon exists

				// See if application ID is up to date on desktop link
				if (File.Exists(DesktopLink))
				{
					ShellLinkPlus.ShellLink oldlink = new ShellLink();
					oldlink.Load(DesktopLink);

					// If not, remove and recreate the link
					if (!oldlink.AppUserModelID.Equals(c_MimeRioUserModelID))
					{
						UnPinDesktopLink();
						// The bool results are ignored, so a failed rebuild leaves only its
						// message in Error while this method still returns true.
						DesktopLinks.CreateDesktopLink();
						DesktopLinks.PinDesktopLink();
					}
				}

				// See if application ID is upto date on start menu link
				if (File.Exists(StartMenuLink))
				{
					ShellLinkPlus.ShellLink oldlink = new ShellLink();
					oldlink.Load(StartMenuLink);
					// If not, remove and recreate the link
					if (!oldlink.AppUserModelID.Equals(c_MimeRioUserModelID))
						DesktopLinks.CreateStartMenuLink();
				}

				// The subfolder shortcut is rebuilt by CreateStartMenuSubLinks, which also removes
				// and recreates the MimeRio Start menu folder.
				if (File.Exists(StartMenuSubLink))
				{
					ShellLinkPlus.ShellLink oldlink = new ShellLink();
					oldlink.Load(StartMenuSubLink);
					if (!oldlink.AppUserModelID.Equals(c_MimeRioUserModelID))
						DesktopLinks.CreateStartMenuSubLinks();
				}

			}
			catch (Exception error)
			{
				_error = error.Message;
				return false;
			}

			return true;

		}

		public static bool CreateIcon(bool deletefirst = false)
		{
			if (File.Exists(IconPath))
			{
				// With deletefirst false, an existing file is trusted as-is and its content is
				// never compared with the embedded resource.
				if (!deletefirst)
					return true;

				// Delete the icon
				try
				{
					// A failed delete is ignored because FileMode.Create below truncates and
					// overwrites the file anyway.
					FileInfo info = new FileInfo(IconPath);
					info.Delete();
				}
				catch
				{

				}
			}

			try
			{
				var assembly = System.Reflection.Assembly.GetExecutingAssembly();

				// The resource name is the assembly's default namespace plus the file name. If no
				// such resource exists, the stream is null and reading Length throws, so the catch
				// returns false.
				using (Stream infile = assembly.GetManifestResourceStream("ZallaDor.MimeRio.ico"))
				{
					byte[] data = new byte[infile.Length];
					infile.Read(data, 0, data.Length);
					// IconPath's folder is not created here, so the write fails and false is
					// returned if RootDirectory does not exist yet.
					using (FileStream outfile = new FileStream(IconPath, FileMode.Create))
					{
						outfile.Write(data, 0, data.Length);
						outfile.Flush();
						outfile.Close();
					}
				}
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}
	}
}
