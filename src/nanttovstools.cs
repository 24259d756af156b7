using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

using NAnt.Core;

namespace DRASANEX.nantToVSTools {
	/// <summary>
	/// Value type, so each assignment or collection read yields a copy; a property set on such a
	/// copy does not change the stored entry.
	/// </summary>
	public struct switchInfo {
		Regex   mySwitch;
		string  myTypeSpec;
		string  myXMLName;
		string  myXMLResultString;
		bool    mySetOnce;
		bool    myMatchOnce;

		/// <summary>
		/// Stores the arguments as given, without checks; a null Switch is kept and only fails when
		/// matched against.
		/// </summary>
		public switchInfo ( Regex Switch, string TypeSpec, string XMLName, string XMLResultString, bool SetOnce, bool MatchOnce ) {
			mySwitch            = Switch;
			myTypeSpec          = TypeSpec;
			myXMLName           = XMLName;
			myXMLResultString   = XMLResultString;
			mySetOnce           = SetOnce;
			myMatchOnce         = MatchOnce;
		}

		public Regex  Switch {
			get { return mySwitch; }
			set { mySwitch = value; }
		}

		public string XMLName {
			get { return myXMLName; }
			set { myXMLName = value; }
		}

		public string TypeSpec {
			get { return myTypeSpec; }
			set { myTypeSpec = value; }
		}

		public string XMLResultString {
			get { return myXMLResultString; }
			set { myXMLResultString = value; }
		}

		public bool SetOnce {
			get { return mySetOnce; }
			set { mySetOnce = value; }
		}

		public bool MatchOnce {
			get { return myMatchOnce; }
			set { myMatchOnce = value; }
		}
	}

	public class CustomBuildStepInfo {
		public string Command = string.Empty;
		public string Outputs = string.Empty;
		public string Description = string.Empty;
		public List<string> Dependencies;

		/// <summary>
		/// Dependencies starts as an empty list so callers can add to it at once; being a public
		/// field, it can still be reassigned to null.
		/// </summary>
		public CustomBuildStepInfo() {
			Dependencies = new List<string>();
		}

	}

	public class CustomRulesInfo {
		/// <summary>
		/// Every field starts empty rather than null.
		/// </summary>
		public string DisplayName = string.Empty;
		public string ToolName = string.Empty;
		public string PropFile = string.Empty;
		public string TargetsFile = string.Empty;
		public string SchemaFile = string.Empty;
		public string Extensions = string.Empty;
	}

	/// <summary>
	/// Helpers that every task shares: property reading, list splitting, paths and GUIDs.
	/// </summary>
	public static class NantToVSTools {
		private static bool portable = false;

		/// <summary>
		/// Splits a list on whitespace and ';'. Empty pieces may remain, so callers skip them.
		/// </summary>
		public static string[] TrimAndSplit(string list) {
			if (list == null || list.Trim().Length == 0) {
				return new string[0];
			}
			return list.Trim().Split(new char[] { ' ', '\t', '\r', '\n', ';' });
		}

		public static string TrimBlanks(string s) {
			return Regex.Replace(s.Trim(), @"\s+", " ");
		}

		public static string TrimExtension(string path) {
			return path.Substring(0, path.Length - Path.GetExtension(path).Length);
		}

		/// <summary>
		/// Both '\' and '/' become the platform separator, then the path is made full.
		/// </summary>
		public static string Normalize(string path) {
			return Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
		}

		/// <summary>
		/// For writing into a project file: a rooted path gets its full form, while a relative
		/// path, a plain name or a URL stays as it is.
		/// </summary>
		public static string NormalizePath(string path) {
			return Path.IsPathRooted(path) ? Path.GetFullPath(path) : path;
		}

		/// <summary>
		/// The file relative to folder dir. A file on another root stays absolute, and so does one
		/// that shares only the root with dir, unless portable mode is on.
		/// </summary>
		public static string GetRelativeFileName(string file, string dir) {
			string fullFile = Normalize(file);
			string fullDir = Normalize(dir);
			string root = Path.GetPathRoot(fullFile);
			if (root != Path.GetPathRoot(fullDir) || (!portable && GetCommonFolder(fullFile, fullDir) == root)) {
				return fullFile;
			}
			return Path.GetRelativePath(fullDir, fullFile);
		}

		public static string GetRelativeToProjectRoot(string file, string root) {
			return GetRelativeFileName(file, root);
		}

		public static void SetPortable(Project project) {
			portable = string.Compare(project.Properties["package.nantToVSTools.portable"], "true", true) == 0;
		}

		public static string GetVisualStudioVersion(Project project) {
			return project.Properties["package.nantToVSTools.vsversion"] ?? "8.0";
		}

		/// <summary>
		/// The ProductVersion that Visual Studio writes into the project files it makes.
		/// </summary>
		public static string GetVisualStudioProductVersion(string vsVersion) {
			switch (vsVersion) {
				case "7.1": return "7.10.3077";
				case "9.0": return "9.0.30729";
				case "10.0":
				case "11.0": return "8.0.30703";
				default: return "8.0.50727";
			}
		}

		public static string GetDotNetVersion(Project project, string defaultVersion, string requestedVersion) {
			return string.IsNullOrEmpty(requestedVersion) ? defaultVersion : requestedVersion;
		}

		/// <summary>
		/// True when every configuration of the list is a "vc-tool-" one; false for no list.
		/// </summary>
		public static bool IsToolConfigBuild(string configs) {
			bool toolConfigs = false;
			foreach (string config in TrimAndSplit(configs)) {
				if (config == string.Empty) {
					continue;
				}
				if (config.IndexOf("vc-tool-") == -1) {
					return false;
				}
				toolConfigs = true;
			}
			return toolConfigs;
		}

		/// <summary>
		/// The same text always gives the same "{...}" GUID, in upper case.
		/// </summary>
		public static string MakeGUIDfromString(string text) {
			return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToString("B").ToUpper();
		}

		public static string GetVSProjectTypeGUID(string projectFile) {
			switch (Path.GetExtension(projectFile).ToLower()) {
				case ".vcproj":
				case ".vcxproj": return "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";
				case ".csproj": return "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
				case ".fsproj": return "{F2A71F9B-5D33-465A-A702-920D77279786}";
				default: throw new BuildException("Unknown Visual Studio project type of '" + projectFile + "'.");
			}
		}

		public static string GetDriveLetter(string path) {
			return Path.GetPathRoot(Normalize(path));
		}

		/// <summary>
		/// Maps each root to the deepest folder that holds every file on that root.
		/// </summary>
		public static Hashtable CalculateCommonRoots(ICollection files) {
			Hashtable roots = new Hashtable();
			foreach (string file in files) {
				string folder = Path.GetDirectoryName(Normalize(file));
				string root = Path.GetPathRoot(folder);
				roots[root] = roots.Contains(root) ? GetCommonFolder((string)roots[root], folder) : folder;
			}
			return roots;
		}

		/// <summary>
		/// The deepest folder that holds both full paths, at least their root.
		/// </summary>
		internal static string GetCommonFolder(string first, string second) {
			string[] firstParts = first.Split(Path.DirectorySeparatorChar);
			string[] secondParts = second.Split(Path.DirectorySeparatorChar);
			int common = 0;
			while (common < firstParts.Length && common < secondParts.Length && firstParts[common] == secondParts[common]) {
				common++;
			}
			string folder = string.Join(Path.DirectorySeparatorChar.ToString(), firstParts, 0, common);
			string root = Path.GetPathRoot(first);
			return folder.Length < root.Length ? root : folder;
		}

		public static void WritePerforceSettings(XmlWriter writer, string projectRoot, string commonRoot, string projectFile, string vsVersion) {
			writer.WriteElementString("SccProjectName", "Perforce Project");
			writer.WriteElementString("SccLocalPath", commonRoot == null ? "." : GetRelativeFileName(commonRoot, projectRoot));
			writer.WriteElementString("SccAuxPath", "");
			writer.WriteElementString("SccProvider", "MSSCCI:Perforce SCM");
		}

		/// <summary>
		/// The path less its leading "..", "." and root parts, joined with '\', as a Link element wants.
		/// </summary>
		public static string GetLinkPath(string relPath) {
			List<string> parts = new List<string>();
			foreach (string part in relPath.Split('\\', '/')) {
				if (parts.Count > 0 || (part != ".." && part != "." && part != string.Empty && !part.EndsWith(":"))) {
					parts.Add(part);
				}
			}
			return string.Join("\\", parts);
		}
	}

}
