// Stand-in for the NAnt host, which no registry serves: file sets, resolved with the served
// Microsoft.Extensions.FileSystemGlobbing package, and option sets.
using System.Collections.Generic;
using System.IO;

using Microsoft.Extensions.FileSystemGlobbing;

namespace NAnt.Core
{
	public class FileItem
	{
		public string FileName { get; set; }
		public string FullPath { get; set; }
		public bool AsIs { get; set; }
	}

	public class FileSet
	{
		public string BaseDirectory { get; set; }
		public bool FailOnMissingFile { get; set; } = true;

		/// <summary>The includes' names, each with its asis flag, and the excludes' patterns.</summary>
		public List<KeyValuePair<string, bool>> Includes { get; } = new List<KeyValuePair<string, bool>>();
		public List<string> Excludes { get; } = new List<string>();

		private List<FileItem> fileItems;

		/// <summary>
		/// The files, in the order of the includes: a wildcard pattern gives its matches sorted, a
		/// plain name its full path, which must exist while FailOnMissingFile holds; an asis name
		/// stays as written. The folders are scanned once, at the first use.
		/// </summary>
		public List<FileItem> FileItems
		{
			get
			{
				if (fileItems != null)
					return fileItems;
				List<FileItem> items = new List<FileItem>();
				HashSet<string> seen = new HashSet<string>();
				foreach (KeyValuePair<string, bool> include in Includes)
				{
					List<string> files = new List<string>();
					Matcher matcher = new Matcher();
					matcher.AddInclude(include.Key);
					matcher.AddExcludePatterns(Excludes);
					if (include.Value)
						files.Add(include.Key);
					else if (include.Key.IndexOfAny(new char[] { '*', '?' }) != -1)
					{
						files.AddRange(matcher.GetResultsInFullPath(BaseDirectory));
						files.Sort(System.StringComparer.Ordinal);
					}
					else
					{
						string file = Path.GetFullPath(Path.Combine(BaseDirectory, include.Key));
						if (!File.Exists(file) && FailOnMissingFile)
							throw new BuildException("File '" + file + "' does not exist.");
						if (Excludes.Count == 0 || matcher.Match(BaseDirectory, file).HasMatches)
							files.Add(file);
					}
					foreach (string file in files)
						if (seen.Add(file))
							items.Add(new FileItem { FileName = file, FullPath = file, AsIs = include.Value });
				}
				fileItems = items;
				return items;
			}
		}
	}

	public class OptionSet
	{
		public NamedTable<string> Options { get; } = new NamedTable<string>();
	}
}
