/*
 * Resolves, and creates on disk, folder and file paths under three roots: the application folder,
 * a public share and a Settings folder inside that share. GetFullDirPath and GetFullFilePath both
 * start from InternalGetFullPath and then append their path parts. Each call creates every
 * directory along the way, so callers never need to check that a folder exists. The single static
 * Instance is created eagerly and caches only the PlayerPrefs directory.
 */
using System.IO;
using System.Linq;
using UnityEngine;

namespace QuareRix.Base.Scripts
{
	public class FileManager
	{
		private static FileManager s_instance = new FileManager();
		public static FileManager Instance { get { return s_instance; } }

		public enum SpecialFolder
		{
			ApplicationFolder,
			SettingsFolder,
			PublicShare
		}

		/// <summary>
		/// The QUARERIX_PUBLIC_SHARE environment variable wins when it is set and non-empty.
		/// Otherwise the share is the normalized parent of Application.dataPath, which is the same
		/// folder ApplicationFolder points to.
		/// </summary>
		private string InternalGetPublicShare()
		{
			string _result = System.Environment.GetEnvironmentVariable("QUARERIX_PUBLIC_SHARE");
			if (string.IsNullOrEmpty(_result))
			{
				_result = Path.Combine(Application.dataPath, "..");
				_result = Path.GetFullPath(_result);
			}

			return _result;
		}

		private string InternalGetFullPath(SpecialFolder _specialFolder)
		{
			string _folder = string.Empty;

			switch (_specialFolder)
			{
				case SpecialFolder.ApplicationFolder:
					_folder = Path.Combine(Application.dataPath, "..");
					break;
				case SpecialFolder.SettingsFolder:
					_folder = GetFullDirPath(SpecialFolder.PublicShare, "Settings");
					break;
				case SpecialFolder.PublicShare:
					_folder = InternalGetPublicShare();
					break;
			}

			// CreateDirectory succeeds when the folder already exists, so calling this on every
			// lookup is harmless. SettingsFolder reaches here twice, once for PublicShare and once
			// for PublicShare/Settings.
			Directory.CreateDirectory(_folder);

			return _folder;
		}
		
		public string GetFullDirPath(SpecialFolder _specialFolder, params string[] _subFolders)
		{
			string _folder = InternalGetFullPath(_specialFolder);

			for (int i = 0; i < _subFolders.Length; ++i)
			{
				_folder = Path.Combine(_folder, _subFolders[i]);
			}

			Directory.CreateDirectory(_folder);

			return _folder;
		}

		/// <summary>
		/// All parts but the last are treated as folders and created; the last is appended as the
		/// file name without being created. For example, (SettingsFolder, "a", "b.txt") creates
		/// Settings/a and returns Settings/a/b.txt. An empty _children makes Last() throw.
		/// </summary>
		public string GetFullFilePath(SpecialFolder _specialFolder, params string[] _children)
		{
			string _folder = InternalGetFullPath(_specialFolder);

			for (int i = 0; i < _children.Length - 1; ++i)
			{
				_folder = Path.Combine(_folder, _children[i]);
			}

			Directory.CreateDirectory(_folder);

			_folder = Path.Combine(_folder, _children.Last());

			return _folder;
		}

		private string m_playerPrefsDirectory = string.Empty;
		public string PlayerPrefsDirectory
		{
			get
			{
				// Computed on first access and cached; the directory is created at that moment,
				// not when the object is constructed.
				if (string.IsNullOrEmpty(m_playerPrefsDirectory))
				{
					m_playerPrefsDirectory = Instance.GetFullDirPath(SpecialFolder.SettingsFolder, "PlayerPrefs");
				}
				return m_playerPrefsDirectory;
			}
		}
	}
}
