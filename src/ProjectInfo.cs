using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

using NAnt.Core;

namespace DRASANEX.nantToVSTools
{
	/// <summary>
	/// One project of a solution, read from its project file (.vcproj, a Visual Studio 2003
	/// .csproj, or an MSBuild project), with the dependencies that slnmaker gives it.
	/// </summary>
	public class ProjectInfo
	{
		public string		FileName;
		public string		SlnRelFilePath;
		public string		GUID;
		public Hashtable	Configs = new Hashtable();
		public string		SccPath = "";
		public string		SccProjectName;
		public string		SccProvider;
		public ArrayList	Depends = new ArrayList();
		public bool			IsEASharp = false;
		public bool			IsWinRTProgram = false;
		public bool			IsCSharpUnitTest = false;

		// Visual Studio writes .vcproj files in Windows-1252, which .NET reads only through this provider.
		static ProjectInfo()
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		public ProjectInfo(string fileName, string slnRelFilePath, string sccProjectName, string sccProvider, string vsVersion, string packageConfigs, bool singleConfig)
		{
			FileName = fileName;
			SlnRelFilePath = slnRelFilePath;
			SccProjectName = sccProjectName;
			SccProvider = sccProvider;

			// A tool-config build reads the "-tools" copy, the file that AddNewProjectInfo checked.
			string projectFile = fileName;
			if (NantToVSTools.IsToolConfigBuild(packageConfigs) && !singleConfig)
			{
				projectFile = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + "-tools" + Path.GetExtension(fileName));
			}

			XmlDocument doc = new XmlDocument();
			try
			{
				doc.Load(projectFile);
			}
			catch (XmlException e)
			{
				throw new BuildException("Cannot read project file '" + projectFile + "': " + e.Message);
			}

			XmlElement root = doc.DocumentElement;
			XmlElement csharp = root["CSHARP"];
			if (root.Name == "VisualStudioProject" && csharp != null)
			{
				GUID = csharp.GetAttribute("ProjectGuid");
				SccPath = csharp.GetAttribute("SccLocalPath");
				foreach (XmlElement config in csharp.SelectNodes("Build/Settings/Config"))
				{
					Configs[config.GetAttribute("Name") + "|.NET"] = "";
				}
			}
			else if (root.Name == "VisualStudioProject")
			{
				GUID = root.GetAttribute("ProjectGUID");
				SccPath = root.GetAttribute("SccLocalPath");
				foreach (XmlElement config in root.SelectNodes("Configurations/Configuration"))
				{
					Configs[config.GetAttribute("Name")] = "";
				}
			}
			else
			{
				// MSBuild: the configurations are the ProjectConfiguration items, or else the
				// '$(Configuration)|$(Platform)' == 'X|Y' conditions.
				XmlNode guid = root.SelectSingleNode("//*[local-name()='ProjectGuid']");
				XmlNode sccPath = root.SelectSingleNode("//*[local-name()='SccLocalPath']");
				GUID = guid == null ? null : guid.InnerText.Trim();
				SccPath = sccPath == null ? "" : sccPath.InnerText.Trim();
				foreach (XmlNode include in root.SelectNodes("//*[local-name()='ProjectConfiguration']/@Include"))
				{
					Configs[include.Value] = "";
				}
				if (Configs.Count == 0)
				{
					foreach (XmlNode condition in root.SelectNodes("//@Condition"))
					{
						Match config = Regex.Match(condition.Value, @"'\$\(Configuration\)\|\$\(Platform\)'\s*==\s*'([^']+)'");
						if (config.Success)
						{
							Configs[config.Groups[1].Value] = "";
						}
					}
				}
			}

			if (String.IsNullOrEmpty(GUID))
			{
				throw new BuildException("No project GUID found in '" + projectFile + "'.");
			}
		}
	}
}
