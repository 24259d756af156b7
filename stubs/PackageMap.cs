// Stand-in for the package system of the NAnt host, which no registry serves: the master
// versions that a build file's <masterversions> element lists.
using System.Collections.Generic;

using NAnt.Core;

namespace EA.PackageSystem.PackageCore
{
	public class Release
	{
		public string Name;
		public string Version;
		public string AutoBuildClean;

		public Release(string name, string version, string autoBuildClean)
		{
			Name = name;
			Version = version;
			AutoBuildClean = autoBuildClean;
		}
	}

	public class ReleaseCollection : List<Release>
	{
		public Release FindByNameAndVersion(string name, string version)
		{
			return Find(delegate (Release release) { return release.Name == name && release.Version == version; });
		}
	}

	public class PackageMap
	{
		public static PackageMap Instance { get; internal set; } = new PackageMap();

		public ReleaseCollection Releases { get; } = new ReleaseCollection();

		/// <summary>The package's version in the master list, or null when it has none.</summary>
		public string GetMasterVersion(string name, Project project)
		{
			Release release = Releases.Find(delegate (Release r) { return r.Name == name; });
			return release == null ? null : release.Version;
		}
	}
}
