using System;
using System.Collections;

using NAnt.Core;
using NAnt.Core.Logging;

namespace DRASANEX.nantToVSTools
{
	/// <summary>
	/// The solution folders that the slnmaker.solutionfolders properties ask for: each folder's
	/// solution items, sub-folders and projects.
	/// </summary>
	public class SolutionFolders
	{
		public class FolderPath
		{
			public string		FolderName;
			// A solution folder's Project line names it twice.
			public string		PathName;
			public string		Guid;
			public ArrayList	files = new ArrayList();
			public Hashtable	children = new Hashtable();
			// GUIDs of the projects in this folder, without braces.
			public ArrayList	projects = new ArrayList();
		}

		private string		mLogPrefix;

		/// <summary>
		/// Every folder, nested ones too, keyed by its path ("Parent/Child").
		/// </summary>
		public SortedList	FolderPaths = new SortedList(StringComparer.Ordinal);

		public SolutionFolders(string logPrefix)
		{
			mLogPrefix = logPrefix;
		}

		/// <summary>
		/// Makes each folder that slnmaker.solutionfolders lists, with its parents, and gives it the
		/// solution items of slnmaker.solutionfolders.&lt;path&gt;.files, as written.
		/// </summary>
		public void ProcessFolders(Project project)
		{
			foreach (string path in NantToVSTools.TrimAndSplit(project.Properties["slnmaker.solutionfolders"]))
			{
				if (path == string.Empty)
					continue;

				FolderPath folder = GetFolderPath(path);
				foreach (string file in NantToVSTools.TrimAndSplit(project.Properties["slnmaker.solutionfolders." + path + ".files"]))
				{
					if (file != string.Empty)
						folder.files.Add(file);
				}
			}
		}

		/// <summary>
		/// Puts the projects of the packages in slnmaker.solutionfolders.&lt;path&gt;.packages into
		/// that folder. A package with no project in the solution is only logged.
		/// </summary>
		public void ProcessProjects(Project project, Hashtable packageToProjectInfo)
		{
			foreach (DictionaryEntry entry in FolderPaths)
			{
				foreach (string package in NantToVSTools.TrimAndSplit(project.Properties["slnmaker.solutionfolders." + entry.Key + ".packages"]))
				{
					if (package == string.Empty)
						continue;

					if (!packageToProjectInfo.Contains(package))
					{
						Log.WriteLine("{0}Solution folder '{1}': package '{2}' has no project in the solution.", mLogPrefix, entry.Key, package);
						continue;
					}
					foreach (ProjectInfo pi in (ArrayList)packageToProjectInfo[package])
					{
						((FolderPath)entry.Value).projects.Add(pi.GUID.Trim('{', '}'));
					}
				}
			}
		}

		// Gives the folder of a path, making it, and its parents, the first time.
		private FolderPath GetFolderPath(string path)
		{
			FolderPath folder = (FolderPath)FolderPaths[path];
			if (folder == null)
			{
				int slash = path.LastIndexOf('/');
				folder = new FolderPath();
				folder.FolderName = path.Substring(slash + 1);
				folder.PathName = folder.FolderName;
				folder.Guid = NantToVSTools.MakeGUIDfromString(path);
				FolderPaths.Add(path, folder);
				if (slash > 0)
					GetFolderPath(path.Substring(0, slash)).children[folder.FolderName] = folder;
			}
			return folder;
		}
	}
}
