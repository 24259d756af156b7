/*
 * Generates a Visual Studio solution file from a NAnt build's <slnmaker> element. InitializeTask
 * validates the element and loads the configmap into a prefix-to-bestmatch table. It then walks
 * each <project> entry, resolving project file paths through GetProjectFileName and registering
 * them through AddNewProjectInfo and AddNewDependency into ProjectInfos, which is keyed by
 * normalized file name. Solution folders are computed last from the package-to-projects map.
 * ExecuteTask then writes the header, one Project block per registered project, folder and test
 * items, source-control settings and configuration mappings. InitializeTask must run first,
 * because ExecuteTask only reads the tables it fills.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;

using NAnt.Core;
using NAnt.Core.Attributes;
using NAnt.Core.Logging;

namespace DRASANEX.nantToVSTools
{
	/// <summary>
	/// Slnmaker task is used to generate Visual Studio 2005 (.sln) solution files.
	/// </summary>
	/// <remarks>
	/// This example command creates Test.sln, placing it in the package's build directory 
	/// ("MyModule"), with each project (.csproj) file referenced from the build directories 
	/// for ("OtherModule") and ("ClkAPI").  Note, in addition to adding the package level project,
	/// all referenced projects with the depends tag are also added to the project.  By default,
	/// the solution is generated for the "Win32" build configurations.
	/// <code>
	/// <![CDATA[
	/// <slnmaker output="test.sln">
	///    <project>
	///    		<depends name="ClkUtil.Framework.Security" modules="ClkAPI" />
	///		 	<depends name="ClkEnterprise.SecurityModel">
	///				<depends name="ClkUtil.Framework.Security" modules="OtherModule" />
	///			</depends>
	///    </project>
	/// </slnmaker>
	/// ]]>
	/// </code>
	/// Following is how you would produce a solution with "Release" build configuration(s) included:
	/// <code>
	/// <![CDATA[
	/// <slnmaker output="test.sln">
	/// 	<configmap>
	/// 		<config prefix="Release" bestmatch="Win32|"/>
	/// 	</configmap>
	/// 	<project>
	/// 		<depends name="ClkUtil.Framework.Security" modules="ClkAPI" />
	/// 		<depends name="ClkEnterprise.SecurityModel">
	/// 			<depends name="ClkUtil.Framework.Security" modules="OtherModule" />
	/// 		</depends>
	/// 	</project>
	/// </slnmaker>
	/// ]]>
	/// </code>
	/// </remarks>
	/// <example>
	/// Generates an XP solution file.
	/// <code>
	/// <![CDATA[
	/// <slnmaker version="2002" output="test.sln"/>
	/// ]]>
	/// </code>
	/// </example>
	[TaskName("slnmaker")]
	public class SlnMaker : Task
	{
		#region FieldMembers

		/// <summary>
		/// Every project placed in the solution, keyed by normalized project file path, with
		/// ProjectInfo values. Entries are added only by AddNewProjectInfo, and ExecuteTask
		/// iterates this table for Project blocks and configuration lines. Hashtable enumeration
		/// order, not insertion order, therefore decides the output order of every project except
		/// the preferred one.
		/// </summary>
		private Hashtable		ProjectInfos = new Hashtable();
		/// <summary>
		/// Maps a package name to an ArrayList of the ProjectInfo objects registered under it. It
		/// is handed to SolutionFolders.ProcessProjects at the end of InitializeTask so that
		/// projects can be placed in solution folders by package.
		/// </summary>
		private Hashtable		PackageToProjectInfo = new Hashtable();
		/// <summary>
		/// Filled from &lt;configmap&gt;/&lt;config&gt; elements, with the prefix attribute as key
		/// and the bestmatch attribute as value. A prefix repeated anywhere makes Hashtable.Add
		/// throw. ExecuteTask uses it to map a solution configuration that starts with a prefix
		/// onto differently named project configurations.
		/// </summary>
		private Hashtable		mConfigBestMatchMap = new Hashtable();
		/// <summary>
		/// Created anew in each InitializeTask call. It holds the folder paths, their files and the
		/// projects nested under them, all of which ExecuteTask writes out.
		/// </summary>
		private SolutionFolders solutionFolders;
		/// <summary>
		/// Directory of the output solution. Every project path stored in a ProjectInfo is made
		/// relative to it, and ExecuteTask creates it if it does not exist.
		/// </summary>
		private string			mRootPath;
		
		#endregion

		#region PrivateTaskAttributes

		/// <summary>
		/// When true, every ProjectInfo created here receives non-empty source-control project-name
		/// and provider strings. That is what makes ExecuteTask emit a SourceCodeControl section.
		/// </summary>
		private bool		mIsUsingPerforce = false;
		private string		mMatchConfig = null;
		private string		mOutput = null;
		private string		mModule = null;

		/// <summary>
		/// Static, so it is shared by every SlnMaker instance in the process. It caches a
		/// designer-mode project root directory per package/module key the first time that root is
		/// read from properties; later lookups reuse the cached value even if the property has
		/// changed since.
		/// </summary>
		private static Hashtable sProjectRootDirs	= new Hashtable();

		#endregion

		#region Overriden TaskAttributes

		/// <summary>
		/// <see langword="true"/> if the generated solution uses Perforce; 
		/// otherwise <see langword="false"/>.
		/// </summary>
		[TaskAttribute("perforce", Required = false)]
		public bool IsUsingPerforce
		{
            get
            {
                return mIsUsingPerforce;
            }
            set
            {
                mIsUsingPerforce = value;
            }
		}

		/// <summary>
		/// Required.
		/// Path of output file.  If a relative path then the output is 
		/// relative to the NAnt projects baseDirectory property value.
		/// </summary>
		[TaskAttribute("output", Required = false)]
		public string Output 
		{
			get
			{
				// A package default-output property wins over the attribute on read as well as on
				// write. The getter uses the raw property value and returns Path.GetFullPath of
				// it, which resolves a relative value against the process current directory.
				if (Project.Properties.Contains("package.nantToVSTools.slnmaker.default.output"))
				{
					mOutput = Project.Properties["package.nantToVSTools.slnmaker.default.output"]; 
				}
				return Path.GetFullPath(mOutput);
			}
			set 
			{
				// The setter normalizes whichever value it keeps, so a value assigned from the
				// attribute is ignored when the default-output property is defined.
				if (Project.Properties.Contains("package.nantToVSTools.slnmaker.default.output"))
				{
					mOutput = NantToVSTools.Normalize(Project.Properties["package.nantToVSTools.slnmaker.default.output"]); 
				}
				else
				{
					mOutput = NantToVSTools.Normalize(value);
				}
			}
		}

		/// <summary>
		/// Optional.  
		/// Uses the lowercase matchconfig attribute as the name of the Configuration wanted 
		/// to be in your VS Solution instead of base on the project(package) BuildType properties
		/// If a match is found in the project's available build options, it will by pass
		/// the queue for build  type build based on the mapping.  For example, for project(package)
		/// 'foo', if matchConfig="Release", it looks up the linked build type to be 
		/// used to construct/pick the vcproj which is associated with the solution being constructed
		/// when it sees <c>package.foo.buildtype = Library</c>. This tag ensures that the VS solution
		/// project being constructed will always have a 'Release' config - regardless of this buildtype
		/// value.  Furtheremore, it will alter the project name to reflect this configuration,
		/// such that all the configs in the project wll be put into this 'Release-XXX' project.
		/// This has the potential to conflict with the non-Release buildtype built config. 
		/// (has the same name), but if it is desired that a project be REALLY built in release mode,
		/// this is the option to use.
		/// </summary>
		[TaskAttribute("matchconfig", Required = false)]
		public string MatchConfig
		{
			// Write-only. ExecuteTask checks the stored value only for non-null and then logs a
			// message; it takes no part in the configuration mapping.
			set { mMatchConfig = value; }
		}

		/// <summary>
		/// Optional.
		/// Should be specified if you need to have a separate solution and project file for every module.   Specify the module name.
		/// </summary>
		[TaskAttribute("module", Required = false)]
		public string Module
		{
			// Used only to name the default output file when no output attribute is given, as
			// module.sln instead of package.sln.
			get { return mModule; }
			set { mModule = value; }
		}

		#endregion

		/// <summary>
		/// Read from the project through NantToVSTools on every access. The values compared in this
		/// class are "7.1", "8.0", "9.0", "10.0" and "11.0", and any other value falls through to
		/// the format 9.00 header in ExecuteTask.
		/// </summary>
		public string Version
		{
            get
            {
                return NantToVSTools.GetVisualStudioVersion(Project);
            }
		}

        private string _vcprojExt = null;
        /// <summary>
        /// Computed once and cached: "vcxproj" for versions 10.0 and 11.0, "vcproj" otherwise. This
        /// extension is also the fallback wherever a project type is not recognized as C# or F#.
        /// </summary>
        private string VcprojExt
        {
            get
            {
                if (_vcprojExt != null)
                {
                    return _vcprojExt;
                }
                if ((Version == "10.0") || (Version == "11.0"))
                {
                    _vcprojExt = "vcxproj";
                }
                else
                {
                    _vcprojExt = "vcproj";
                }
                return _vcprojExt;
            }
        }

        private string CsprojExt
        {
            get
            {
                return "csproj";
            }
        }

        private string FsprojExt
        {
            get
            {
                return "fsproj";
            }
        }

		#region Private Instance Methods

		/// <summary>
		/// Returns the length of the common prefix of two strings, comparing characters
		/// case-sensitively. For example, "abcd" and "abxy" give 2, and an empty argument gives 0.
		/// </summary>
		protected int GetCommonStartChars( string str1, string str2 )
		{
			int i = 0;
			for (; i < str1.Length && i < str2.Length && str1[i] == str2[i]; i++);
			return i;
		}

		/// <summary>
		/// Collapses "." and ".." segments of a path split on either slash kind and rejoins the
		/// segments with backslashes. A ".." removes the previous kept segment, but is itself kept
		/// when nothing precedes it or when the previous kept segment is also "..". For example,
		/// "a/b/../../../c" becomes "..\c". Empty segments from doubled or trailing separators are
		/// kept, so "a\" stays "a\".
		/// </summary>
		protected string CleanRelativePath( string path )
		{
            string[] parts = path.Split(new char[] { '\\', '/' });

			ArrayList lst = new ArrayList();
			for( int i = 0; i < parts.Length; i++ )
			{
				switch( parts[i] )
				{
				case ".." :
					if( lst.Count == 0 || (string)lst[lst.Count-1] == ".." )
						lst.Add( ".." );
					else
						lst.RemoveAt( lst.Count-1 );
					break;

				case "." :
					// A lone "." is kept, so an input of exactly "." returns "." rather than ".\".
					// In longer paths, "." segments are dropped.
					if( parts.Length == 1 ) lst.Add(".");
					break;

				default:
					lst.Add(parts[i]);
					break;
				}
			}

			string relpath = "";
			for( int i = 0; i < lst.Count; i++ )
			{
				if( i > 0 ) relpath += @"\";
				relpath += (string)lst[i];
			}
			// Reached for an empty input or for one whose segments cancel out entirely, such as
			// "a\..", both of which yield ".\".
			if( relpath.Length == 0 ) relpath = @".\";
			return relpath;
		}

		/// <summary>
		/// Builds the path of the Visual Studio project file for one module of a package. The
		/// extension is chosen first: for the package being built it comes from a vsprojtype
		/// property or else the module build type; for other packages only from the vsprojtype
		/// property; an explicit type attribute overrides both. C# and F# projects sit in a
		/// per-module subfolder. Native projects sit directly in the build directory and may be
		/// copied there from a per-configuration folder. The cross flag or a vcproj-name-cross
		/// property adds a "cross-" prefix.
		/// </summary>
		protected string GetProjectFileName( string builddir, string group, string project, string module, bool cross, XmlAttribute type )
		{
			string buildType = String.Empty;
			string vsprojType = VcprojExt;
			// Only the package being built gets the group-aware property lookup below. Dependency
			// packages always use group and module in the vsprojtype property name.
			if (Project.Properties["package.name"].Equals(project))
			{
				// search for csproj/fsproj/vcproj (slnmaker specific type)
				if (type == null)
				{
					string vsprojTypePropString = String.Empty;
                    // When the group declares build modules, per-module property names are used:
                    // group "test" and module "foo" give "test.foo.buildtype" and
                    // "package.<project>.test.foo.vsprojtype". Otherwise the group is its own only
                    // module, and its name appears twice in the vsprojtype name.
                    if (Project.Properties.Contains(group + ".buildmodules"))
                    {
                        buildType = string.Format("{0}.{1}.buildtype", group, module);
                        vsprojTypePropString = string.Format("package.{0}.{1}.{2}.vsprojtype", project, group, module);
                    }
					else
					{
						buildType = string.Format("{0}.buildtype", group);
						vsprojTypePropString = string.Format("package.{0}.{1}.{0}.vsprojtype", project, group);
					}
					// Without a build-type property, the native extension set at the start is
					// kept, even when a vsprojtype property exists.
					if (Project.Properties.Contains(buildType))
					{
						string buildName = Project.Properties[buildType];
						if (Project.Properties.Contains(vsprojTypePropString))
						{
							// Any vsprojtype value other than the exact C# or F# extension falls
							// back to the native extension.
							if (Project.Properties[vsprojTypePropString] == CsprojExt)
							{
								vsprojType = CsprojExt; 
							}
                            else if (Project.Properties[vsprojTypePropString] == FsprojExt)
                            {
                                vsprojType = FsprojExt;
                            }
                            else
                            {
                                vsprojType = VcprojExt;
                            }
						}
						else
						{
							// IsCSharp inspects the build type's option set for a csc build task,
							// while IsFSharp tests only the build-type name prefix, so the C# test
							// wins when both would match.
							if (IsCSharp(buildName))
							{
								vsprojType = CsprojExt;
							}
                            else if (IsFSharp(buildName))
                            {
                                vsprojType = FsprojExt;
                            }
                            else
                            {
                                vsprojType = VcprojExt;
                            }
						}
					}
				}
				else // use project type that is specified directly in the slnmaker
				{
					// ProjectTypeCheck throws for anything other than vcproj, csproj or fsproj. An
					// explicit type is therefore validated and used as written instead of being
					// mapped through VcprojExt.
					vsprojType = ProjectTypeCheck(Project.ExpandProperties(type.InnerText)); 
				}	
			}
			else // search for csproj/fsproj/vcproj (slnmaker specific type)
			{
                if (type == null)
                {
                    // For dependency packages, the module is always part of the property name,
                    // whether or not the group declares build modules. Without the property, the
                    // native extension stays.
                    string vsprojTypePropString = String.Format("package.{0}.{1}.{2}.vsprojtype", project, group, module);
                    if (Project.Properties.Contains(vsprojTypePropString))
                    {
                        vsprojType = Project.Properties[vsprojTypePropString];
                        if (vsprojType == CsprojExt)
                        {
                            vsprojType = CsprojExt;
                        }
                        else if (vsprojType == FsprojExt)
                        {
                            vsprojType = FsprojExt;
                        }
                        else
                        {
                            vsprojType = VcprojExt;
                        }
                    }
                }
                else //use project type that is specified directly in the slnmaker
                {
                    vsprojType = ProjectTypeCheck(Project.ExpandProperties(type.InnerText)); 
                }	
 			}
			// Managed projects always return from this block with a normalized path, and never
			// reach the copy logic below.
			if ((vsprojType == CsprojExt) || (vsprojType == FsprojExt))
			{
				// A module already starting with "cross-" is used as is, so the prefix is never
				// doubled. With builddir B, module "core" and csproj, the cross branch gives
				// B\cross-core\cross-core.csproj and the plain branch gives B\core\core.csproj.
				if (cross)
				{
					if(module.StartsWith("cross-"))
					{
						return NantToVSTools.Normalize(string.Format(@"{0}\{1}\{1}.{2}", builddir, module, vsprojType));
					}
					else
					{
						return NantToVSTools.Normalize(string.Format(@"{0}\cross-{1}\cross-{1}.{2}", builddir, module, vsprojType));
					}
				}
				else
				{
					if(module.StartsWith("cross-"))
					{
						return NantToVSTools.Normalize(string.Format(@"{0}\{1}\{1}.{2}", builddir, module, vsprojType));
					}
					else if (Project.Properties.Contains(project + "." + module + ".vcproj-name-cross"))
					{
						return NantToVSTools.Normalize(string.Format(@"{0}\cross-{1}\cross-{1}.{2}", builddir, module, vsprojType));
					}
					else
					{
						// In designer mode, the project file sits directly in a per-module root
						// directory taken from a private property, instead of builddir\module\.
						// The first value read for a package/module pair is stored in the static
						// cache and reused for the rest of the process.
						if(Project.Properties["package." + project + ".designermode"] != null 
							&& Project.Properties["package." + project + ".designermode"] == "true")
						{
							if(sProjectRootDirs.Contains("___private_" + project + "." + module + ".csproj_projroot"))
							{
								builddir = (string)sProjectRootDirs["___private_" + project + "." + module + ".csproj_projroot"];
							}
							else
							{
								builddir = Project.Properties["___private_" + project + "." + module + ".csproj_projroot"];
								sProjectRootDirs.Add("___private_" + project + "." + module + ".csproj_projroot", builddir);
							}

							return NantToVSTools.Normalize(string.Format(@"{0}\{1}.{2}", builddir, module, vsprojType));
						}
						else
						{
							return NantToVSTools.Normalize(string.Format(@"{0}\{1}\{1}.{2}", builddir, module, vsprojType));
						}
					}
				}
			}

			// Stays empty unless the rwconfig1x property is set for the project. It is returned
			// only in single-config mode for such projects.
			string srcFilename = "";

            // This icky code is to make this work while master users, and incorporates RenneZa since it can't handle
            // master-use properties in slnmaker.  This code should work for any secondary or master user because
            // we have to point to the specific file in the builddir
			if(Project.Properties.Contains(project + ".is-using-rwconfig1x"))
			{
				// The source project is read from <builddir>\<config>\build and copied one level
				// up into builddir. With builddir B, config C and module m, B\C\build\m.vcproj is
				// copied to B\m.vcproj.
				string srcBuildDir = builddir + "\\" + Project.Properties["config"] + "\\build";

				if (cross)
				{
					if(module.StartsWith("cross-"))
					{
						srcFilename = string.Format(@"{0}\{1}.{2}", srcBuildDir, module, vsprojType);
					}
					else
					{
						srcFilename = string.Format(@"{0}\cross-{1}.{2}", srcBuildDir, module, vsprojType);
					}
				}
				else
				{
					if(module.StartsWith("cross-"))
					{
						srcFilename = string.Format(@"{0}\{1}.{2}", srcBuildDir, module, vsprojType);
					}
					else if (Project.Properties.Contains(project + "." + module + ".vcproj-name-cross")) 
					{
						srcFilename = string.Format(@"{0}\cross-{1}.{2}", srcBuildDir, module, vsprojType);
					}
					else
					{
						srcFilename = string.Format(@"{0}\{1}.{2}", srcBuildDir, module, vsprojType);
					}
				}

				// The copy is skipped in single-config mode, where the per-configuration file is
				// referenced directly through srcFilename.
				if (!Project.Properties.Contains("generate-single-config"))
				{
					string filename = srcFilename.Replace(srcBuildDir, builddir);

                    // make copies of the files (.vcproj/.csproj/.fsproj) so that they can be set as read only by perforce.
                    // they still reference the correct master config project, but name of the vcproj/csproj changes
                    if (NantToVSTools.IsToolConfigBuild(Project.Properties["package.configs"]))
                    {
                        string ext = Path.GetExtension(filename);
                        if (ext == ".vcproj" || ext == ".csproj" || ext == ".fsproj" || ext == ".vcxproj")
                        {
                            string justfname = Path.GetFileNameWithoutExtension(filename);
                            string filepath = Path.GetDirectoryName(filename);
                            filename = Path.Combine(filepath, justfname + "-tools" + ext);
                        }
                    }

					// The third argument lets File.Copy overwrite an earlier copy. Any IO error,
					// such as a missing source, propagates out of the task.
					File.Copy(NantToVSTools.Normalize(srcFilename), NantToVSTools.Normalize(filename), true);
				}
			}

			// In single-config mode the native path comes from a vcprojlocation property. The
			// property's key uses a "cross-"-prefixed module name when the module is marked as
			// cross.
			if (Project.Properties.Contains("generate-single-config"))
			{
				if(Project.Properties.Contains(project + ".is-using-rwconfig1x"))
				{
					return srcFilename;
				}

				if (Project.Properties.Contains(project + "." + module + ".vcproj-name-cross")) 
				{
					return Project.Properties[project + ".cross-" + module + ".vcprojlocation"];
				}
				else
				{
					return Project.Properties[project + "." + module + ".vcprojlocation"];
				}
			}
			else
			{
				// Otherwise native paths have the form builddir\<name>.<ext>, with the same
				// cross-prefix rules as the managed branch. They are returned without being
				// normalized; callers normalize them before use.
				if (cross)
				{
					if (module.StartsWith("cross-"))
					{
						return string.Format(@"{0}\{1}.{2}", builddir, module, vsprojType);
					}
					else
					{
						return string.Format(@"{0}\cross-{1}.{2}", builddir, module, vsprojType);
					}
				}
				else
				{
					if (module.StartsWith("cross-"))
					{
						return string.Format(@"{0}\{1}.{2}", builddir, module, vsprojType);
					}
					else if (Project.Properties.Contains(project + "." + module + ".vcproj-name-cross")) 
					{
						return string.Format(@"{0}\cross-{1}.{2}", builddir, module, vsprojType);
					}
					else
					{
						return string.Format(@"{0}\{1}.{2}", builddir, module, vsprojType);
					}
				}
			}
		}

		/// <summary>
		/// Rejects unknown child elements and attributes using XPath tests on local names. Each
		/// check gathers every offending name into one space-separated list, so a single
		/// BuildException reports all invalid nodes at that level, for example 'foo bar'. Only
		/// these are checked: the children of &lt;slnmaker&gt; and of its direct &lt;configmap&gt;
		/// and &lt;project&gt; children, and the attributes of &lt;project&gt; and of its direct
		/// &lt;depends&gt; children.
		/// </summary>
		private void CheckSlnMakerSyntax(XmlNode node)
		{
			XmlNodeList nodes;
			string result;

			// don't allow any sub-elements of <slnmaker> other than <project> and <configmap>
			nodes = node.SelectNodes("./*[not(local-name()='project') and not(local-name()='configmap') and not(local-name()='unless') and not(local-name()='if') and not(local-name()='perforce') and not(local-name()='module') and not(local-name()='matchconfig')]");

			result = "";
			for (int i = 0; i < nodes.Count; i++)
			{
				result += " " + nodes.Item(i).LocalName; 
			}
			if (result != "")
			{
				throw new BuildException("Error: Invalid node(s) '" + result.TrimStart() + "' are found under <slnmaker> in package '" + Project.Properties["package.name"] + "'!");
			}

			// don't allow any sub-elements of <configmap> other than <config>
			nodes = node.SelectNodes("./configmap/*[not(local-name()='config') and not(local-name()='unless') and not(local-name()='if')]");

			result = "";
			for (int i = 0; i < nodes.Count; i++)
			{
				result += " " + nodes.Item(i).LocalName; 
			}
			if (result != "")
			{
				throw new BuildException("Error: Invalid node(s) '" + result.TrimStart() + "' are found under <configmap> in package '" + Project.Properties["package.name"] + "'!");
			}

			// don't allow any sub-elements of <project> other than <depends> and <failonmissing>
			nodes = node.SelectNodes("./project/*[not(local-name()='depends') and not(local-name()='unless') and not(local-name()='if') and not(local-name()='failonmissing')]");

			result = "";
			for (int i = 0; i < nodes.Count; i++)
			{
				result += " " + nodes.Item(i).LocalName; 
			}
			if (result != "")
			{
				throw new BuildException("Error: Invalid node(s) '" + result.TrimStart() + "' are found under <project> in package '" + Project.Properties["package.name"] + "'!");
			}

			// don't allow any attributes of <project> other than 'name', 'modules', 'group', 'buildmodules', 'failonmissing' and 'type'
			nodes = node.SelectNodes("./project/@*[not(local-name()='name') and not(local-name()='modules') and not(local-name()='type') and not(local-name()='path') and not(local-name()='group') and not(local-name()='buildmodules') and not(local-name()='unless') and not(local-name()='if') and not(local-name()='failonmissing')]");

			result = "";
			for (int i = 0; i < nodes.Count; i++)
			{
				result += " " + nodes.Item(i).LocalName; 
			}
			if (result != "")
			{
				throw new BuildException("Error: Invalid attribute(s) '" + result.TrimStart() + "' are found inside <project> in package '" + Project.Properties["package.name"] + "'!");
			}

			// don't allow any attributes of <depends> other than 'name', 'modules', 'type', 'path' and 'failonmissing'
			nodes = node.SelectNodes("./project/depends/@*[not(local-name()='name') and not(local-name()='modules') and not(local-name()='type') and not(local-name()='path') and not(local-name()='unless') and not(local-name()='if') and not(local-name()='failonmissing')]");

			result = "";
			for (int i = 0; i < nodes.Count; i++)
			{
				result += " " + nodes.Item(i).LocalName; 
			}
			if (result != "")
			{
				throw new BuildException("Error: Invalid attribute(s) '" + result.TrimStart() + "' are found inside <depends> in package '" + Project.Properties["package.name"] + "'!");
			}
		}

		/// <summary>
		/// True only when the named option set exists and its build.tasks option contains the
		/// substring "csc". The test is a plain case-sensitive substring search.
		/// </summary>
		protected bool IsCSharp(string buildType)
		{
			bool isCsharp = false;

			OptionSet os = Project.NamedOptionSets[buildType];
			if (os != null)
			{
				string buildTask = os.Options["build.tasks"]; 
				if (buildTask != null)
				{
					if (buildTask.IndexOf("csc") != -1) 
					{
						isCsharp = true;
					}
				}
			}
			   
			return isCsharp;
		}

        /// <summary>
        /// Decides by name alone: any build type starting with "FSharp", case-sensitively, counts,
        /// whether or not such an option set exists.
        /// </summary>
        protected bool IsFSharp(string buildType)
        {
            if (buildType.StartsWith("FSharp"))
            {
                return true;
            }
            return false;
        }

		/// <summary>
		/// Reads the easharp option of the named option set. Boolean.Parse accepts true or false in
		/// any letter case; any other text throws, the exception is swallowed, and the result stays
		/// false.
		/// </summary>
		protected bool IsEASharp(string buildType)
		{
			bool isEASharp = false;

			OptionSet os = Project.NamedOptionSets[buildType];
			if (os != null)
			{
				string EASHarpValue = os.Options["easharp"];
				try
				{
					if (EASHarpValue != null)
					{
						if (Boolean.Parse(EASHarpValue))
						{
							isEASharp = true;
						}
					}
				}
				catch (Exception) { }
			}
			   
			return isEASharp;
		}

		/// <summary>
		/// Looks up &lt;group&gt;.csproj.unittest when group and module are equal, and
		/// &lt;group&gt;.&lt;module&gt;.csproj.unittest otherwise; group "test" with module "foo"
		/// reads "test.foo.csproj.unittest". Empty or unparsable values give false.
		/// </summary>
		protected bool IsCSharpUnitTest(string group, string module)
		{
			bool isCSharpUnitTest = false;

			string buildType = string.Empty;

			if (group == module)
			{
				buildType = string.Format("{0}.csproj.unittest", group);
			}
			else
			{
				buildType = string.Format("{0}.{1}.csproj.unittest", group, module);
			}

			if (Project.Properties.Contains(buildType))
			{
				string isUnitTestAsString = Project.Properties[buildType]; 
				try
				{
					if (!String.IsNullOrEmpty(isUnitTestAsString))
					{
						if (Boolean.Parse(isUnitTestAsString))
						{
							isCSharpUnitTest = true;
						}
					}
				}
				catch (Exception) { }
			}

			return isCSharpUnitTest;
		}

		/// <summary>
		/// True only for the exact base build type "WinRTCppProgram". Such projects get an extra
		/// Deploy.0 line for each exactly matched configuration in ExecuteTask.
		/// </summary>
		protected bool IsWinRTProgram(string baseBuildType)
		{
			bool isWinRTProgram = false;

			if (baseBuildType == "WinRTCppProgram")
			{
				isWinRTProgram = true;
			}

			return isWinRTProgram;
		}

		/// <summary>
		/// Runs before ExecuteTask and fills every table that ExecuteTask writes from. It fixes the
		/// output path and root directory, validates the element and loads the configmap. Each
		/// &lt;project&gt; element is then handled by one of three routes: a name or modules list,
		/// a group, or an explicit path. &lt;depends&gt; children of name, modules or path entries
		/// attach to the last ProjectInfo produced, or to every module project when several were
		/// produced. Solution folders are processed last, once all projects are known.
		/// </summary>
		protected override void InitializeTask(XmlNode taskNode) 
		{
			solutionFolders = new SolutionFolders(LogPrefix);
			
			// Without an output attribute or default-output property, the solution goes into
			// package.builddir, named after the module when one is given and after the package
			// otherwise; builddir B and package P give B\P.sln.
			if (mOutput == null)
			{
				mOutput = Project.Properties["package.builddir"] + Path.DirectorySeparatorChar;
				if (mModule == null)
				{
					mOutput += Project.Properties["package.name"] + ".sln";
				}
				else
				{
					mOutput += mModule + ".sln";
				}
			}
			else
			{
				mOutput = Path.GetFullPath(mOutput);
			}
			// Reads through the Output getter, so a package default-output property still
			// overrides the path chosen just above.
			mRootPath = Path.GetDirectoryName( Output );

			// Holds the modules attribute of the most recent <project> that listed exactly one
			// module. It persists across <project> elements, and later <depends> resolution uses
			// its text to decide cross naming.
			XmlAttribute singleProjModules = null;
			// Build directory of the last project name processed. Depends use it to recompute
			// parent file names when they are repeated across multiple module projects.
			string projBuildDir = "";

			CheckSlnMakerSyntax(taskNode);

			// Initialize the matchConfig mapping dictionary
			XmlNodeList nlConfigMaps;
			XmlNodeList nlConfigs;
			nlConfigMaps = taskNode.SelectNodes("./configmap");
			for (int k=0; k<nlConfigMaps.Count; k++)
			{
				nlConfigs = nlConfigMaps.Item(k).SelectNodes("./config");
				for (int i=0; i<nlConfigs.Count; i++)
				{
					XmlAttribute prefix = nlConfigs.Item(i).Attributes["prefix"];
					XmlAttribute bestmatch = nlConfigs.Item(i).Attributes["bestmatch"];

					// A <config> missing either attribute stops the build. A prefix repeated in
					// any configmap makes Hashtable.Add throw.
					if (prefix == null || bestmatch == null)
						throw new BuildException("ERROR: Must specify both 'name' or 'bestmatch' attribute for <config> XML element.");

					mConfigBestMatchMap.Add(prefix.Value, bestmatch.Value);
				}
			}

			string[] buildModules;
			ProjectInfo PI;
			// Set only in the modules branch, once a second module project has been registered for
			// the element. It switches <depends> handling to repeat each dependency for every
			// module project.
			bool multipleProjects;
			XmlNodeList nlProjs = taskNode.SelectNodes("./project");
            for (int i = 0; i < nlProjs.Count; i++)
            {
                XmlAttribute projPath = nlProjs.Item(i).Attributes["path"];
                XmlAttribute projName = nlProjs.Item(i).Attributes["name"];
                XmlAttribute projModules = nlProjs.Item(i).Attributes["modules"];
                XmlAttribute projGroup = nlProjs.Item(i).Attributes["group"];
                XmlAttribute projBuildModules = nlProjs.Item(i).Attributes["buildmodules"];
                XmlAttribute projType = nlProjs.Item(i).Attributes["type"];

                string projNameString = string.Empty;
				string parentProjNameString = string.Empty;
				string groupNameString = string.Empty;
				string buildDir = string.Empty;

                // Attribute combinations are validated before the if/unless condition is
                // evaluated, so an invalid combination fails even on a disabled element. The
                // accepted shapes are: name, optionally with modules or type; modules alone,
                // meaning the current package; group, optionally with buildmodules; and path
                // without modules, group or type.
                if (projName == null)
                {
                    if (projPath == null)
                    {
                        if (projModules == null)
                        {
                            if (projGroup == null)
                                throw new BuildException("ERROR: Must have a 'path', 'name', 'modules' or 'group' attribute for each <project> XML element.");

                            groupNameString = projGroup.InnerText;
                        }
                        else
                        {
                            if (projGroup == null)
                            {
                                // A modules list without a name refers to the package being built.
                                // The parent name is kept so that depends can be repeated over its
                                // module projects later.
                                projNameString = Project.Properties["package.name"];
								parentProjNameString = projNameString;
							}
                            else
                                throw new BuildException("ERROR: Cannot specify 'modules' and 'group' attributes for the same <project> XML element.");
                        }
                    }
                    else
                    {
                        if (projModules == null)
                        {
							if (projGroup == null)
							{
								if (projType != null)
								{
									throw new BuildException("ERROR: Cannot specify 'path' and 'type' attributes for the same <project> XML element.");
								}
							}
                            else
                                throw new BuildException("ERROR: Cannot specify 'path' and 'group' attributes for the same <project> XML element.");

                        }
                        else
                            throw new BuildException("ERROR: Cannot specify 'path' and 'modules' attributes for the same <project> XML element.");
                    }
                }
                else
                {
                    if (projPath != null)
						throw new BuildException("ERROR: Cannot specify 'path' and 'name' attributes for the same <project> XML element.");

                    if (projGroup == null)
					{
                        projNameString = projName.InnerText;
						parentProjNameString = projNameString; 
					}
                    else
                        throw new BuildException("ERROR: Cannot specify 'name' and 'group' attributes for the same <project> XML element.");
                }

                // The if/unless condition decides whether the element contributes anything at all;
                // see GetConditionAttribute.
                if (GetConditionAttribute(nlProjs.Item(i), "project"))
                {
                    bool failOnMissing = GetFailOnMissingAttribute(nlProjs.Item(i), "project");

                    XmlNodeList nlChildren = nlProjs.Item(i).SelectNodes("./depends");
                    
                    // PI ends up as the project that the following <depends> attach to: the last
                    // name or module registered successfully, or null if none was.
                    PI = null;
                    string firstProjectName = null;
                    multipleProjects = false;

                    if (projNameString != string.Empty)
                    {
                        string projectType = GetProjectType(nlProjs.Item(i).Attributes["type"]);

                        // Parse a semi-colon delimited list of project names.
						string[] projNames = NantToVSTools.TrimAndSplit(Project.ExpandProperties(projNameString));

                        // If multiple project names are listed, then modules=
                        // and depends[] sections are ambiguous things.  So don't permit.
                        if (projNames.Length > 1)
                        {
                            if (projModules != null)
                            {
                                string msg = string.Format("Multiple '<project names' specified, 'modules=' is ambiguous - what project do they refer to?\n{0}", projNameString);
                                throw new BuildException(msg);
                            }
                            if (nlChildren.Count > 0)
                            {
                                string msg = string.Format("Multiple '<project names' specified, '<depends>' is ambiguous - what project does it refer to?\n{0}", projNameString);
                                throw new BuildException(msg);
                            }
                        }

						// Used only in the error raised for an empty depends name.
						firstProjectName = projNames[0];
                        // Loop over the list of project names specifed in the project block.
						foreach (string projectName in projNames)
                        {
							if (projectName == string.Empty)
								continue;

							// GetBuilddirForProject throws when package.<name>.builddir is
							// undefined, so every listed name must be a package known to the
							// build.
							buildDir = GetBuilddirForProject(projectName);
							projBuildDir = GetBuilddirForProject(projectName);

                            if (projModules != null)
                            {
                                buildModules = NantToVSTools.TrimAndSplit(Project.ExpandProperties(projModules.InnerText)); 
                                // Recorded only for a single-module list. Later depends read its
                                // text to decide whether to use cross-prefixed file names.
                                if (buildModules.Length == 1)
                                    singleProjModules = projModules;

                                int projectCount = 0;
                                foreach (string module in buildModules)
                                {
									if (module == string.Empty)
										continue;

                                     
                                    // Named module projects are always looked up under the runtime
                                    // group of the named package.
                                    string fname = GetProjectFileName(buildDir, "runtime", projectName, module, false, nlProjs.Item(i).Attributes["type"]);
                                    // A missing module leaves PI at the last module found, so depends still apply.
                                    ProjectInfo modulePI = AddNewProjectInfo(fname, failOnMissing, Project.Properties["package.name"]);
                                    if (modulePI != null)
                                    {
                                        PI = modulePI;
                                        projectCount++;
                                        // Counts only modules whose files were found, so a list of
                                        // two modules with one missing file leaves
                                        // multipleProjects false.
                                        multipleProjects = projectCount > 1;
                                    }
                                } // foreach module
                            }
                            else
                            {
                                // Without modules, the package name doubles as the module name;
                                // name "Foo" gives builddir\Foo.vcproj for a native project. If
                                // that file is missing and failonmissing is false, PI becomes null
                                // and this element's depends are skipped.
                                string fname = GetProjectFileName(buildDir, "runtime", projectName, projectName, false, nlProjs.Item(i).Attributes["type"]);
                                PI = AddNewProjectInfo(fname, failOnMissing, Project.Properties["package.name"]);
                            }
						} // foreach projName
                    }
                    // For group types, then process <depends> as explicit dependencies.
                    // i.e. dependencies of build modules, but not for any separately listed 
                    // build modules; they're processed seperately.
                    // Because a library can have more than one depends= in it and in indepdendent
                    //    slnmaker tags.
                    // GROUP BLOCK
                    // Base on the buildtype being accross 2 mechanism of building
                    // 1. use of Project source build attribute where the base build type is listed.
                    //             ie: build.buildtype.name.90 = Library
                    // 2. use of package.buildtype 
                    // Use the base build type for generating the appropriate sln as well.  BUT
                    // only do it if we need a project that corresponds to this group type build, because sometimes
                    //    we might not directly depend on this project's artifact
                    else if (groupNameString != string.Empty)
                    {
                        bool isSingleBuildTypeGroup = false;
                        string modString = string.Empty;

                        // The module list comes, in priority order, from the buildmodules
                        // attribute, from the <group>.buildmodules property, or from a lone
                        // <group>.buildtype. A group with none of these is skipped entirely,
                        // without error.
                        if (projBuildModules != null)
                        {
                            modString = Project.ExpandProperties(projBuildModules.InnerText);
                            buildModules = NantToVSTools.TrimAndSplit(modString); 
                        }
                        else if (Project.Properties.Contains(groupNameString + ".buildmodules"))
                            // for Japan slnmaker design:  check <group>.builddependicies first
                        {
                            modString = Project.Properties[groupNameString + ".buildmodules"];
                            buildModules = NantToVSTools.TrimAndSplit(modString); 
                        }
                        else if (Project.Properties.Contains(groupNameString + ".buildtype"))
						{
							buildModules = new string[] { groupNameString };
							isSingleBuildTypeGroup = true;
						}
                        else
                            continue;

                        // Group entries take their dependencies from properties, so explicit
                        // <depends> under them are rejected.
                        if (nlChildren.Count > 0)
                        {
                            string msg = string.Format("ERROR: Cannot specify <depends> sub-elements for <project group='{0}'>.", groupNameString);
                            throw new BuildException(msg);
                        }

                        // Computed once for the package being built. It is used below only when
                        // generation of non-autobuildable projects is switched on.
                        bool packageIsAutoBuildable = IsAutoBuildable(Project.Properties["package.name"]);
						foreach (string module in buildModules)
						{
							if (module == string.Empty)
								continue;

							// IsModuleNeeded lets a package-level buildmodules list restrict which
							// modules of the group get projects.
							if (!IsModuleNeeded(module, groupNameString))
							{ 
								continue;
							}

							// Reset for every module, because the dependency loop below reassigns
							// buildDir to each dependency's build directory.
							buildDir = Project.Properties["package.builddir"];

							// Build-type property of the module: <group>.<module>.buildtype when
							// the group declares build modules, otherwise <module>.buildtype,
							// which for a single-build-type group is <group>.buildtype.
							string vcprojTypeString;
                            if (Project.Properties.Contains(groupNameString + ".buildmodules"))
                            {
                                vcprojTypeString = string.Format("{0}.{1}.buildtype", groupNameString, module);
                            }
                            else
                            {
                                vcprojTypeString = string.Format("{0}.buildtype", module);
                            }
							string vsprojTypeString;
							if (isSingleBuildTypeGroup)
							{
								vsprojTypeString = string.Format("package.{0}.{1}.{0}.vsprojtype", Project.Properties["package.name"], groupNameString);
							}
							else
							{
								vsprojTypeString = string.Format("package.{0}.{1}.{2}.vsprojtype", Project.Properties["package.name"], groupNameString, module);
							}

							// These two suffixes choose which dependency buildmodules lists are
							// read. Both stay empty unless config-system equals the value checked
							// below and the module build type has an option set. In that case a
							// module whose compiler equals the one in the separate SPU option set
							// reads the ".spu" lists, while any other module reads the plain lists
							// and uses the ".spu" ones only as filters.
							string compilerBuildModulesSuffix = "";
							string buildModulesSuffix = "";
                            string programArch = Project.Properties["config-system"];
							string compilerName = Project.Properties["cc"];

							// This is the 'base' buildtype - which is the name of the buildtype
							// XML element that declares all the compiler options - thus the name
							// of the build generator.
                            string moduleBuildType = Project.Properties[vcprojTypeString];
							string buildtype_base = Project.Properties["build.buildtype.base"];

                            // Library and Program are renamed to the option-set names StdLibrary
                            // and StdProgram before any option-set lookup.
                            if (moduleBuildType == "Library")
                                moduleBuildType = "StdLibrary";
                            else if (moduleBuildType == "Program")
                                moduleBuildType = "StdProgram";

							// Base the type of list-o-files the project has
							// by what CC the build is being produced by.
                            if (programArch == "ps3" && Project.NamedOptionSets.Contains(moduleBuildType))
                            {
                                if (Project.NamedOptionSets[moduleBuildType].Options.Contains("cc"))
                                    compilerName = Project.NamedOptionSets[moduleBuildType].Options["cc"];

                                string spuCompilerName = Project.NamedOptionSets["ps3spu"].Options["cc"];
                                if (compilerName.Equals(spuCompilerName))
                                {
                                    buildModulesSuffix = ".spu";
                                    compilerBuildModulesSuffix = "";
                                }
                                else
                                {
                                    compilerBuildModulesSuffix = ".spu";
                                    buildModulesSuffix = "";
                                }
                            }

                            string filename = String.Empty;
                            if (Project.Properties.Contains(vcprojTypeString))
                            {
                                if (Project.Properties.Contains(vsprojTypeString))
                                {
                                    if (Project.Properties[vsprojTypeString] == CsprojExt)
                                    {
                                        filename = CsprojExt;
                                    }
                                    else if (Project.Properties[vsprojTypeString] == FsprojExt)
                                    {
                                        filename = FsprojExt;
                                    }
                                    else
                                    {
                                        filename = VcprojExt;
                                    }
                                }
                                else
                                {
                                    if (IsCSharp(moduleBuildType))
                                    {
                                        filename = CsprojExt;
                                    }
                                    else if (IsFSharp(moduleBuildType))
                                    {
                                        filename = FsprojExt;
                                    }
                                    else
                                    {
                                        filename = VcprojExt;
                                    }
                                }
                            }
                            else
                            {
                                // A module whose build-type property is undefined stops the build,
                                // unless the element's buildmodules attribute named it explicitly.
                                if (projBuildModules == null)
                                {
                                    throw new BuildException(string.Format("ERROR: {0} is not defined, so we don't know what this module is!", vcprojTypeString)); 
                                }
                                else
                                {
                                    filename = VcprojExt;
                                }
                            }

							// Project for group 
							if (groupNameString != module)
							{
								filename = GetProjectFileName(buildDir, groupNameString, Project.Properties["package.name"], module, false, null);
							}
							else
							{
								if (groupNameString == "runtime")
								{
									filename = GetProjectFileName(buildDir, groupNameString, Project.Properties["package.name"], Project.Properties["package.name"], false, null);
								}
								else
								{
									filename = GetProjectFileName(buildDir, groupNameString, Project.Properties["package.name"], groupNameString + "-" + Project.Properties["package.name"], false, null);
								}
							}
							PI = AddNewProjectInfo(filename, failOnMissing, Project.Properties["package.name"]);
							// These flags are set only on a registered project. IsEASharp keeps
							// the project's configurations out of the solution configuration list,
							// IsWinRTProgram adds deploy lines, and IsCSharpUnitTest changes the
							// project type GUID and adds the test items.
							if (PI != null)
							{
								PI.IsEASharp = IsEASharp(moduleBuildType);
								// Uses build.buildtype.base, which is the same for every module in
								// this loop.
								PI.IsWinRTProgram = IsWinRTProgram(buildtype_base);

								PI.IsCSharpUnitTest = IsCSharpUnitTest(groupNameString, module);
							}

                            string depsPropString, compilerBuildDependenciesPropString, linkDependenciesPropString, compilerLinkDependenciesPropString;

                            // Read file specific build dependencies <group>[<module>]..., buildtype.<buildType>...(via .NET),
                            // or runtime.builddependencies... (via .NET)
                            if (Project.Properties.Contains(groupNameString + ".buildmodules"))
                            {
                                depsPropString = string.Format("{0}.{1}.builddependencies", groupNameString, module);
                                compilerBuildDependenciesPropString = string.Format("{0}.{1}.builddependencies.{2}", groupNameString, module, Project.Properties["config-system"]);
                                linkDependenciesPropString = string.Format("{0}.{1}.linkdependencies", groupNameString, module);
                                compilerLinkDependenciesPropString = string.Format("{0}.{1}.linkdependencies.{2}", groupNameString, module, Project.Properties["config-system"]);
                            }
                            else
                            {
                                depsPropString = string.Format("{0}.builddependencies", module);
                                compilerBuildDependenciesPropString = string.Format("{0}.builddependencies.{1}", module, Project.Properties["config-system"]);
                                linkDependenciesPropString = string.Format("{0}.linkdependencies", module);
                                compilerLinkDependenciesPropString = string.Format("{0}.linkdependencies.{1}", module, Project.Properties["config-system"]);
                            }

                            string deps = String.Empty;
                            if (Project.Properties.Contains(depsPropString))
                            {
                                deps = Project.Properties[depsPropString];
                            }
                            if (Project.Properties.Contains(linkDependenciesPropString))
                            {
                                deps = deps + " " + Project.Properties[linkDependenciesPropString];
                            }
                            if (Project.Properties.Contains(compilerBuildDependenciesPropString))
                            {
                                deps = deps + " " + Project.Properties[compilerBuildDependenciesPropString];
                            }
                            if (Project.Properties.Contains(compilerLinkDependenciesPropString))
                            {
                                deps = deps + " " + Project.Properties[compilerLinkDependenciesPropString];
                            }

                            if (deps != string.Empty)
                            {
                                foreach (string dep in NantToVSTools.TrimAndSplit(deps))
                                {
                                    if (dep == string.Empty)
                                        continue;

                                    // With generate-autobuildclean-false-projects set to true
                                    // (case-insensitive), non-autobuildable dependencies still
                                    // become projects. The edge to them is left out only when the
                                    // package being built is autobuildable and the dependency is
                                    // not. Without that switch, non-autobuildable dependencies are
                                    // skipped altogether.
                                    bool addDependency = true;
                                    if (Project.Properties.Contains("generate-autobuildclean-false-projects") && string.Compare(Project.Properties["generate-autobuildclean-false-projects"], "true", true) == 0)
                                        addDependency = !packageIsAutoBuildable || IsAutoBuildable(dep);
                                    else if (!IsAutoBuildable(dep))
                                        continue;

                                    // Dependencies marked zeromodule, and not overridden by
                                    // nativedependable, get no project in the solution.
                                    if (IsZeroModulePackage(groupNameString, module, dep))
                                        continue;

                                    string compilerDependPropString = "";
                                    string compilerLinkPropString = "";
                                    string dependsPropString;
                                    string linkPropString;
                                    // Per-module overrides of which of the dependency's modules to
                                    // use: <group>.<module>.<dep>.runtime.buildmodules, plus a
                                    // form ending in the config-system. When the module equals the
                                    // group, the module part is dropped.
                                    linkPropString = string.Format("{3}.{2}.{0}.{1}.buildmodules", dep, "runtime", module, groupNameString);
                                    dependsPropString = string.Format("{4}.{3}.{0}.{1}.buildmodules.{2}", dep, "runtime", Project.Properties["config-system"], module, groupNameString);
       
                                    if (module == groupNameString)
                                    {
                                        linkPropString = string.Format("{2}.{0}.{1}.buildmodules", dep, "runtime", groupNameString);
                                        dependsPropString = string.Format("{3}.{0}.{1}.buildmodules.{2}", dep, "runtime", Project.Properties["config-system"], groupNameString);
                                    }

                                    // An override that exists but is blank, or no override at all,
                                    // falls back to the dependency's own
                                    // package.<dep>.runtime.buildmodules list with the suffix
                                    // chosen above. The compiler variant with the other suffix
                                    // serves only as a filter list.
                                    if (Project.Properties.Contains(linkPropString))
                                    {
                                        string buildModuleList = NantToVSTools.TrimBlanks(Project.Properties[linkPropString]);
                                        if (buildModuleList == "")
                                        {
                                            linkPropString = string.Format("package.{0}.runtime.buildmodules{1}", dep, buildModulesSuffix);
                                            compilerLinkPropString = string.Format("package.{0}.runtime.buildmodules{1}", dep, compilerBuildModulesSuffix);
                                        }
                                    }
                                    else
                                    {
                                        linkPropString = string.Format("package.{0}.runtime.buildmodules{1}", dep, buildModulesSuffix);
                                        compilerLinkPropString = string.Format("package.{0}.runtime.buildmodules{1}", dep, compilerBuildModulesSuffix);
                                    }

                                    if (Project.Properties.Contains(dependsPropString))
                                    {
                                        string buildModuleList = NantToVSTools.TrimBlanks(Project.Properties[dependsPropString]);
                                        if (buildModuleList == "")
                                        {
                                            dependsPropString = string.Format("package.{0}.runtime.buildmodules{2}.{1}", dep, Project.Properties["config-system"], buildModulesSuffix);
                                            compilerDependPropString = string.Format("package.{0}.runtime.buildmodules{2}.{1}", dep, Project.Properties["config-system"], compilerBuildModulesSuffix);
                                        }
                                    }
                                    else
                                    {
                                        dependsPropString = string.Format("package.{0}.runtime.buildmodules{2}.{1}", dep, Project.Properties["config-system"], buildModulesSuffix);
                                        compilerDependPropString = string.Format("package.{0}.runtime.buildmodules{2}.{1}", dep, Project.Properties["config-system"], compilerBuildModulesSuffix);
                                    }
                                    // If either list exists, one project per listed module is
                                    // added under the dependency's build directory. Otherwise, and
                                    // only when neither compiler list exists either, the
                                    // dependency's package-named project is added as a single
                                    // dependency.
                                    if (Project.Properties.Contains(linkPropString) || Project.Properties.Contains(dependsPropString))
                                    {
                                        buildDir = Project.Properties[string.Format("package.{0}.builddir", dep)];

                                        // there are two paths depending on the target platform
                                        // the compiled assemblies for the target platform should be loaded in 
                                        // the process thru the linker or other mechanism
                                        // the compile dependent assemblies need only be available to the compiler ('using(...)' to find the .dll)
                                        // The buildModulesSuffix determines the spu module or the non-spu based on the target cpu architecture ps3 or not
                                        if (Project.Properties.Contains(linkPropString))
                                        {
											string tokens = Project.Properties[linkPropString];

                                            string onlyToCorrectLinkModules = "";

											// VS needs to know about source files that should be compiled by the SPU Compiler for a PS3 project
											if (Project.Properties["config-system"] == "ps3" && !linkPropString.EndsWith(".spu"))
											{
												// Filter the link module list to find all the ps3 only assembly modules and the common ones
												string tSplitList = "";
												string cSplitList = "";

												if (Project.Properties.Contains(compilerLinkPropString))
												{
													tSplitList = Project.Properties[compilerLinkPropString];
												}

												foreach (string moduleString in NantToVSTools.TrimAndSplit(tokens))
												{
													// the modules in the ps3spu bucket are not to be included
													if (!ListContainsString(tSplitList, moduleString))
													{
														cSplitList = cSplitList + " " + moduleString;
														continue;
													}

													// don't add librarydeps that are also in the ps3 computer target architetecture
													if (Project.Properties.Contains("package." + dep + "." + moduleString + ".islibrary") == false)
													{
														cSplitList = cSplitList + " " + moduleString;
														continue;
													}
													onlyToCorrectLinkModules = onlyToCorrectLinkModules + " " + moduleString;
												}
												tokens = cSplitList;
											}

                                            foreach (string linkModule in NantToVSTools.TrimAndSplit(tokens))
                                            {
                                                if (linkModule == string.Empty)
                                                    continue;

                                                string fileName;
                                                // Modules whose names start with "cross", with or
                                                // without a dash, resolve their dependencies with
                                                // the cross flag, which gives cross-prefixed file
                                                // names.
                                                if (module.StartsWith("cross"))
                                                {
                                                    fileName = GetProjectFileName(buildDir, "runtime", dep, linkModule, true, null);
                                                }
                                                else
                                                {
                                                    fileName = GetProjectFileName(buildDir, "runtime", dep, linkModule, false, null);
                                                }
                                                AddNewDependency(PI, fileName, failOnMissing, dep, addDependency);
                                            }

											// These modules are registered under the dependency's
											// package name but get no edge, so they appear in the
											// solution without a build-order link.
											foreach (string linkModule in NantToVSTools.TrimAndSplit(onlyToCorrectLinkModules))
											{
												if (linkModule == string.Empty)
													continue;

												string fileName = GetProjectFileName(buildDir, "runtime", dep, linkModule, false, null);
												AddNewProjectInfo(fileName, failOnMissing, dep);
											}

										}

                                        // for every module thats built in that package (runtime currently)
                                        // link to the <package.>-<module>
                                        // add the dependent project on all the modules that are built
                                        // unless we are doing the package extern compile which should link all the associated modules together

                                        if (Project.Properties.Contains(dependsPropString))
                                        {
											string tokens = Project.Properties[dependsPropString];

                                            // VS needs to know about source files that should be compiled by the SPU Compiler for a PS3 project
                                            if (Project.Properties["config-system"] == "ps3" && dependsPropString.IndexOf(".spu.") == -1)
                                            {
                                                // Filter the compile modules list to find all the ps3 only assembly modules and the common ones
                                                string tSplitList = "";
                                                string cSplitList = "";

                                                if (Project.Properties.Contains(compilerDependPropString))
                                                {
                                                    tSplitList = Project.Properties[compilerDependPropString];
                                                }

                                                foreach (string moduleString in NantToVSTools.TrimAndSplit(tokens))
                                                {
                                                    // the modules in the non-ps3 bucket are not to be included
                                                    if (!ListContainsString(tSplitList, moduleString))
                                                    {
                                                        cSplitList = cSplitList + " " + moduleString;
                                                        continue;
                                                    }
													// don't add librarydeps that are also in the ps3 computer target architetecture
													if (Project.Properties.Contains("package." + dep + "." + moduleString + ".islibrary") == false)
													{
														cSplitList = cSplitList + " " + moduleString;
													}
                                                }
                                                tokens = cSplitList;
                                            }

											foreach (string dependModule in NantToVSTools.TrimAndSplit(tokens))
                                            {
                                                if (dependModule == string.Empty)
                                                    continue;

                                                string fileName;
                                                if (module.StartsWith("cross"))
                                                {
                                                    fileName = GetProjectFileName(buildDir, "runtime", dep, dependModule, true, null);
                                                }
                                                else
                                                {
                                                    fileName = GetProjectFileName(buildDir, "runtime", dep, dependModule, false, null);
                                                }
                                                AddNewDependency(PI, fileName, failOnMissing, dep, addDependency);
                                            }
                                        }
                                    } // it was built for that platform
									else if (!(Project.Properties.Contains(compilerLinkPropString) || Project.Properties.Contains(compilerDependPropString))) 
									{
										buildDir = Project.Properties[string.Format("package.{0}.builddir", dep)];
										string fileName;
										if  (module.StartsWith("cross"))
                                        {
                                            fileName = GetProjectFileName(buildDir, "runtime", dep, dep, true, null);
                                        }
                                        else
                                        {
                                            fileName = GetProjectFileName(buildDir, "runtime", dep, dep, false, null);
                                        }
										AddNewDependency(PI, fileName, failOnMissing, dep, addDependency);
									}

                                } // foreach dep
                            } // if the deps are not empty

							// Restored because the dependency loop changed buildDir. The
							// moduledependencies below are projects of the package being built.
							buildDir = Project.Properties["package.builddir"];
							if( buildDir == null)
								throw new BuildException("ERROR: Property 'package.builddir' undefined.");

							// Chooses whose moduledependencies are read. A single-build-type group
							// reads the runtime entry unless the module itself is runtime, in
							// which case nothing is read. The runtime group reads runtime, and any
							// other group reads runtime and itself; group "test", module "foo"
							// reads test.foo.runtime.moduledependencies and
							// test.foo.test.moduledependencies.
							string[] group_moduleDepsPropStrings = new string[0];
							// just do it for the runtime for a single build type group build, because there won't be a vcproj static lib for the othe groups
							if (isSingleBuildTypeGroup)
							{
								if (module != "runtime")
								{
									group_moduleDepsPropStrings = new string[] { "runtime" };
								}
							}
							else if (groupNameString == "runtime")
							{
								group_moduleDepsPropStrings = new string[] { "runtime" };
							}
							else
							{
								group_moduleDepsPropStrings = new string[] { "runtime", groupNameString };
							}

							foreach (string groupString in group_moduleDepsPropStrings)
							{ 
								// Look for <group>.buildmodules.<Modulename>.moduledependencies entries.
								// These aren't explicitly included dependencies of build modules, but are still required things
								// to add.
								// Japan slnmaker design
								// for the module build level dependency build adding
								// moduledependendies is optional so it should exist here
								if (isSingleBuildTypeGroup)
								{
									// For a single-build-type group the module is the group name,
									// so "test" reads test.runtime.moduledependencies.
									depsPropString = string.Format("{0}.{1}.moduledependencies", module, groupString);
								}
								else
								{
									depsPropString = string.Format("{0}.{1}.{2}.moduledependencies", groupNameString, module, groupString);
								}
								if (Project.Properties.Contains(depsPropString))
								{
									string[] tokens = NantToVSTools.TrimAndSplit(Project.Properties[depsPropString]);
									foreach (string dep in tokens)
									{
										if (dep == string.Empty)
											continue;

										// Each listed name is a module of the package being built,
										// within groupString. It is also passed as the package
										// name, so these projects are grouped under the module
										// name in PackageToProjectInfo.
										string fileName = GetProjectFileName(buildDir, groupString, Project.Properties["package.name"], dep, false, null);
										AddNewDependency(PI, fileName, failOnMissing, dep, true);
									}
								}
								string programArchHere = Project.Properties["config-system"];

                                // for the module build level dependency build adding
                                // moduledependendies is optional so it should exist here
								if (isSingleBuildTypeGroup)
								{
									// Same lookup with the config-system appended, e.g.
									// test.foo.runtime.moduledependencies.S for config-system S.
									depsPropString = string.Format("{0}.{2}.moduledependencies.{1}", module, programArchHere, groupString);
								}
								else
								{
									depsPropString = string.Format("{0}.{1}.{3}.moduledependencies.{2}", groupNameString, module, programArchHere, groupString);
								}

								if (Project.Properties.Contains(depsPropString))
								{ 
									string[] tokens = NantToVSTools.TrimAndSplit(Project.Properties[depsPropString]);
									foreach (string dep in tokens)
									{
										if (dep == string.Empty)
											continue;

										string fileName = GetProjectFileName(buildDir, groupString, Project.Properties["package.name"], dep, false, null);
										AddNewDependency(PI, fileName, failOnMissing, dep, true);
									}
								}
							}
						} // foreach module
					} // if-group project type
					else
					{
						// An explicit path is expanded and made absolute against the current
						// directory, then registered under the package being built.
						string fileName = Project.ExpandProperties(projPath.InnerText);
						PI = AddNewProjectInfo(Path.GetFullPath(fileName), failOnMissing, Project.Properties["package.name"]);
					}
				
					// Only name, modules and path entries reach here with depends, since group
					// entries with depends threw earlier. A null PI, from a missing parent file
					// with failonmissing false, skips every depends of the element.
					if (PI != null && groupNameString == string.Empty)
					{
						// Process any additional dependencies listed.
						for (int dependIndex = 0; dependIndex < nlChildren.Count; dependIndex++)
						{
							// The parent's attribute variables are reused for each <depends>
							// child, and their combinations are validated the same way.
							projPath = nlChildren.Item(dependIndex).Attributes["path"];
							projName = nlChildren.Item(dependIndex).Attributes["name"];
							projModules = nlChildren.Item(dependIndex).Attributes["modules"];
							projType = nlChildren.Item(dependIndex).Attributes["type"];

							projNameString = string.Empty;

							if (projName == null)
							{
								if (projPath == null)
								{
									if (projModules == null)
										throw new BuildException("ERROR: Must have 'path', 'name' or 'modules' attribute for each <depends> XML element.");

									// A depends with only modules refers to modules of the package
									// being built.
									projNameString = Project.Properties["package.name"];
								}
								else
								{
									if (projModules != null)
										throw new BuildException("ERROR: Cannot specify 'path' and 'modules' attributes for the same <depends> XML element.");
									else if (projType != null)
                                        throw new BuildException("ERROR: Cannot specify 'path' and 'type' attributes for the same <depends> XML element.");
								}
							}
							else
							{
								if (projPath != null)
									throw new BuildException("ERROR: Cannot specify 'path' and 'name' attributes for the same <depends> XML element.");

								projNameString = projName.InnerText;
							}

							if (GetConditionAttribute(nlChildren.Item(dependIndex), "depends"))
							{
								bool depFailOnMissing = GetFailOnMissingAttribute(nlChildren.Item(dependIndex), "depends");
								if (projNameString != string.Empty)
								{
									string projType2 = GetProjectType(nlChildren.Item(dependIndex).Attributes["type"]);
									// Parse the semi-colon delimited list of project names
									string[] projNames = NantToVSTools.TrimAndSplit(Project.ExpandProperties(projNameString));
									// A name that expands to nothing stops the build, and the
									// message names the first parent project.
									if (projNames.Length == 0)
										throw new BuildException("Empty 'name' attribute for <depends name=>\n" + firstProjectName);

									// If multiple project names are listed, then modules=
									// and depends[] sections are ambiguous things.  So don't permit.
									if (projNames.Length > 1)
									{
										if (projModules != null)
										{
											string msg = string.Format("Multiple '<project names' specified, 'modules=' is ambiguous - what project do they refer to?\n{0}", projNameString);
											throw new BuildException(msg);
										}
									}

									// Loop over the list of project names specifed in the project block.
									foreach (string depProjectName in projNames)
									{
										if (depProjectName == string.Empty)
											continue;

										buildDir = GetBuilddirForProject(depProjectName);

										// When the parent element produced several module
										// projects, the same depends are repeated for each. They
										// are looked up by recomputed file name, and a module that
										// was missing is skipped.
										if (multipleProjects)
										{
											// Not null here, because multipleProjects is set only
											// when the parent element had a modules attribute;
											// several names with modules were rejected earlier.
											XmlAttribute projProjModules = nlProjs.Item(i).Attributes["modules"];
											// we adding a dependsTag to a project where the project tag has more than one name in it, i.e. we don't know which project the depends goes to - so....just repeat it for all
											string[] parentModules = NantToVSTools.TrimAndSplit(Project.ExpandProperties(projProjModules.InnerText));

											foreach (string parentModule in parentModules)
											{
												// Parent module files are recomputed from the last
												// parent name and its build directory, then looked
												// up in ProjectInfos by normalized name.
												string fileName = GetProjectFileName(projBuildDir, "runtime", parentProjNameString, parentModule, false, nlProjs.Item(i).Attributes["type"]);
												ProjectInfo parentModulePI = (ProjectInfo)ProjectInfos[NantToVSTools.Normalize(fileName)];
												if (parentModulePI == null)
													continue;

												if (projModules != null)
												{
													buildModules = NantToVSTools.TrimAndSplit(Project.ExpandProperties(projModules.InnerText)); 

													foreach (string module in buildModules)
													{
														if (module == string.Empty)
															continue;

														string depFileName = GetProjectFileName(buildDir, "runtime", depProjectName, module, false, nlChildren.Item(dependIndex).Attributes["type"]);
														AddNewDependency(parentModulePI, depFileName, depFailOnMissing, depProjectName, true);
													}
												}
												else
												{
													string depFileName = GetProjectFileName(buildDir, "runtime", depProjectName, depProjectName, false, nlChildren.Item(dependIndex).Attributes["type"]);
													AddNewDependency(parentModulePI, depFileName, depFailOnMissing, depProjectName, true);
												}
											} // foreach parentModule
										}
										else
										{
											// groupNameString is always empty at this point, so
											// these resolve to package.<dep>.runtime.buildmodules
											// and the same name with the config-system appended.
											string depsPropString2 = string.Format("package.{0}.{1}.{2}", depProjectName, groupNameString == string.Empty ? "runtime" : groupNameString, "buildmodules");
											string compilerDepsPropString = string.Format("package.{0}.{1}.{2}.{3}", depProjectName, groupNameString == string.Empty ? "runtime" : groupNameString, "buildmodules", Project.Properties["config-system"]);

											// explicit modules tag overrides everything
											if (projModules != null)
											{
												buildModules = NantToVSTools.TrimAndSplit(Project.ExpandProperties(projModules.InnerText)); 

												foreach (string module in buildModules)
												{
													string fileName = GetProjectFileName(buildDir, "runtime", depProjectName, module, false, nlChildren.Item(dependIndex).Attributes["type"]);
													AddNewDependency(PI, fileName, depFailOnMissing, depProjectName, true);
												}
											}

											// otherwise, if we look around and find something helpful to aid us in our buildmodules-inspired-quest, use it.
											else if (Project.Properties.Contains(depsPropString2) ||
												Project.Properties.Contains(compilerDepsPropString))
											{
												string depGroupName = "";

												// The cross decision for these modules rests on
												// singleProjModules, the modules attribute of the
												// most recent <project> that named exactly one
												// module.
												if (singleProjModules != null)
												{
													depGroupName = singleProjModules.InnerText;
												}

												if (Project.Properties.Contains(depsPropString2))
												{
													string tStr = Project.Properties[depsPropString2];

													buildModules = NantToVSTools.TrimAndSplit(Project.ExpandProperties(tStr)); 

													foreach (string module in buildModules)
													{
														if (depGroupName.StartsWith("cross"))
														{
															string fileName = GetProjectFileName(buildDir, "runtime", depProjectName, module, true, nlChildren.Item(dependIndex).Attributes["type"]);
															AddNewDependency(PI, fileName, depFailOnMissing, depProjectName, true);
														}
														else
														{
															string fileName = GetProjectFileName(buildDir, "runtime", depProjectName, module, false, nlChildren.Item(dependIndex).Attributes["type"]);
															AddNewDependency(PI, fileName, depFailOnMissing, depProjectName, true);
														}
													}
												}

												if (Project.Properties.Contains(compilerDepsPropString))
												{
													string tStr = Project.Properties[compilerDepsPropString];

													buildModules = NantToVSTools.TrimAndSplit(Project.ExpandProperties(tStr)); 

													foreach (string module in buildModules)
													{
														if (depGroupName.StartsWith("cross"))
														{
															string fileName = GetProjectFileName(buildDir, "runtime", depProjectName, module, true, nlChildren.Item(dependIndex).Attributes["type"]);
															AddNewDependency(PI, fileName, depFailOnMissing, depProjectName, true);
														}
														else
														{
															string fileName = GetProjectFileName(buildDir, "runtime", depProjectName, module, false, nlChildren.Item(dependIndex).Attributes["type"]);
															AddNewDependency(PI, fileName, depFailOnMissing, depProjectName, true);
														}
													}
												}
											}
											// If no builddependencies is defined at all - link in just the package level
											else
											{
												// With no modules and no buildmodules properties,
												// the dependency's package-named project is used,
												// e.g. builddir\Dep.vcproj.
												string fileName = GetProjectFileName(buildDir, "runtime", depProjectName, depProjectName, false, nlChildren.Item(dependIndex).Attributes["type"]);
												AddNewDependency(PI, fileName, depFailOnMissing, depProjectName, true);
											}
										} // else single project
									} // foreach projectNames
								} // projnamestring
								else // No projNameString, so add deps for pri.
								{
									// Path depends are expanded but not made absolute here.
									// AddNewDependency normalizes them and registers them under an
									// empty package name.
									string fileName = Project.ExpandProperties(projPath.InnerText);
									AddNewDependency(PI, fileName, depFailOnMissing, "", true);
								}
							} // GetConditionAttribute()
						} // end for loop over dependent projects
					} // if PI != null
				}
			} // for project loop

            // Folder structure is processed before projects are assigned to folders, and the
            // assignment uses the complete package-to-projects map.
            solutionFolders.ProcessFolders(Project);
            solutionFolders.ProcessProjects(Project, PackageToProjectInfo);
		}

		/// <summary>
		/// A package with no master version is treated as autobuildable. Otherwise the
		/// AutoBuildClean value of the package's release record decides, and only "false" in any
		/// letter case makes it not autobuildable.
		/// </summary>
		protected bool IsAutoBuildable(string package)
		{
			string version = EA.PackageSystem.PackageCore.PackageMap.Instance.GetMasterVersion(package, Project); 
			if (version == null)
			{
				return true;
			}

			EA.PackageSystem.PackageCore.Release r = EA.PackageSystem.PackageCore.PackageMap.Instance.Releases.FindByNameAndVersion(package, version);
			if (r.AutoBuildClean != null && r.AutoBuildClean.ToLower() == "false")
				return false;

			return true;
		}

		/// <summary>
		/// A nativedependable property for this group, module and package overrides the zeromodule
		/// marking. Group "test", module "foo" and package D check test.foo.D.nativedependable
		/// before D.zeromodule; when group equals module, foo.D.nativedependable is checked
		/// instead.
		/// </summary>
		protected bool IsZeroModulePackage(string group, string parentModule, string package)
		{
            if (group == parentModule)
            {
                if (Project.Properties.Contains(parentModule + "." + package + ".nativedependable"))
                {
                    return false;
                }
            }
            else
            {
                if (Project.Properties.Contains(group + "." + parentModule + "." + package + ".nativedependable"))
                {
                    return false;
                }
            }

			if (Project.Properties.Contains(package + ".zeromodule"))
				return true;

			return false;
		}

		/// <summary>
		/// Only a non-empty package.&lt;package&gt;.&lt;group&gt;.buildmodules property restricts
		/// modules, and membership ignores case: a list "Foo" accepts "foo" and rejects "baz". An
		/// absent or empty property accepts every module.
		/// </summary>
		protected bool IsModuleNeeded(string module, string group)
		{
			// Check of <group>.buildmodules list restricts it...
			string package = Project.Properties["package.name"];
			if (Project.Properties.Contains(package + "." + group + ".buildmodules"))
			{
				string bList = Project.Properties[package + "." + group + ".buildmodules"];

				// If list is empty, it's not restricting...
				if (bList != "")
				{
					foreach (string tok in NantToVSTools.TrimAndSplit(bList))
					{
						if (tok != string.Empty && tok.ToLower() == module.ToLower())
							return true;
					}

					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Exact, case-sensitive token match after TrimAndSplit. It is used to filter module lists
		/// against compiler-specific lists.
		/// </summary>
		public static bool ListContainsString(string stringList, string requiredString)
		{
			foreach (string tok in NantToVSTools.TrimAndSplit(stringList))
			{
				if (tok != string.Empty && tok == requiredString)
				    return true;
			}
			return false;
		}

		/// <summary>
		/// Adds a new project to the list of projects being generated.
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="failOnMissing"></param>
		protected ProjectInfo AddNewProjectInfo(string fileName, bool failOnMissing, string packageName)
		{
            fileName = NantToVSTools.Normalize(fileName);

			// Check that the project exists
			string projectFilename = NantToVSTools.Normalize(fileName);

            // This icky code is to make this work while master users, and incorporates RenneZa since it can't handle
            // master-use properties in slnmaker.  This code should work for any secondary or master user because
            // we have to point to the specific file in the builddir
            if (NantToVSTools.IsToolConfigBuild(Project.Properties["package.configs"]) && (!Project.Properties.Contains("generate-single-config")))
            {
                string ext = Path.GetExtension(fileName);
                if (ext == ".vcproj" || ext == ".csproj" || ext == ".fsproj" || ext == ".vcxproj")
                {
                    string justfname = Path.GetFileNameWithoutExtension(fileName);
                    string filepath = Path.GetDirectoryName(fileName);
                    projectFilename = Path.Combine(filepath, justfname + "-tools" + ext);
                }
            }

            if (!File.Exists(projectFilename))
			{
				if (failOnMissing)
					throw new BuildException("CSPROJ/VCPROJ file referenced in <slnmaker> is missing: " + projectFilename);
				else
					return null;
			}

			string sccProvider;
			string sccProjectName;
			if (IsUsingPerforce)
			{
				sccProjectName = "Perforce Project";
				sccProvider = "MSSCCI:Perforce SCM";
			}
			else
			{
				sccProjectName = sccProvider = string.Empty;
			}

			// The relative path stored in the ProjectInfo is computed against the solution
			// directory, and is what the solution file later references.
			ProjectInfo pi = new ProjectInfo(fileName, NantToVSTools.GetRelativeFileName(fileName, mRootPath), sccProjectName, sccProvider, Version, Project.Properties["package.configs"], Project.Properties.Contains("generate-single-config"));
			// A linear scan by GUID, so registration time grows with the number of projects
			// already registered.
			foreach (object key in ProjectInfos.Keys)
			{
				if (((ProjectInfo)ProjectInfos[key]).GUID.Equals(pi.GUID))
				{
					if (!((ProjectInfo)ProjectInfos[key]).FileName.Equals(pi.FileName))
					{
						throw new BuildException(pi.FileName + " already exists in solution with a different name as " + ((ProjectInfo)ProjectInfos[key]).FileName + "!");
					}
					return (ProjectInfo)ProjectInfos[key];
				}
			}
			ProjectInfos.Add(pi.FileName, pi);

			// add the project info to the additional mapping between packages and their projectinfos
			// this is used later to assign solution folder to projects assigned in the slnmaker
			if (PackageToProjectInfo.ContainsKey(packageName))
			{
				ArrayList tempPiArray = (ArrayList)PackageToProjectInfo[packageName];
				tempPiArray.Add(pi);
			}
			else
			{
				ArrayList initialPiArray = new ArrayList();
				initialPiArray.Add(pi);
				PackageToProjectInfo.Add(packageName, initialPiArray);
			}

			return pi;
		}

		/// <summary>
		/// Adds a new project to the list of projects being generated and also adds
		/// a dependency to the project associated with the pi parameter.
		/// </summary>
		/// <param name="pi"></param>
		/// <param name="fileName"></param>
		/// <param name="failOnMissing"></param>
		protected void AddNewDependency(ProjectInfo pi, string fileName, bool failOnMissing, string depProjectName, bool addProjectDependency) 
		{
            fileName = NantToVSTools.Normalize(fileName);

			// Check that the dependency project exists
			string dependentFilename = NantToVSTools.Normalize(fileName);

            // This icky code is to make this work while master users, and incorporates RenneZa since it can't handle
            // master-use properties in slnmaker.  This code should work for any secondary or master user because
            // we have to point to the specific file in the builddir
            if (NantToVSTools.IsToolConfigBuild(Project.Properties["package.configs"]))
            {
                string ext = Path.GetExtension(fileName);
                if (ext == ".vcproj" || ext == ".csproj" || ext == ".fsproj" || ext == ".vcxproj")
                {
                    string justfname = Path.GetFileNameWithoutExtension(fileName);
                    string filepath = Path.GetDirectoryName(fileName);
                    dependentFilename = Path.Combine(filepath, justfname + "-tools" + ext);
                }
            }

			if (!File.Exists(dependentFilename))
			{
				if (failOnMissing)
					throw new BuildException("CSPROJ/VCPROJ file referenced in <slnmaker> by " + pi.FileName + " is missing: " + dependentFilename + ";  project:" + depProjectName);
				return;
			}

			string sccProvider;
			string sccProjectName;
			if (IsUsingPerforce)
			{
				sccProjectName = "Perforce Project";
				sccProvider = "MSSCCI:Perforce SCM";
			}
			else
			{
				sccProjectName = sccProvider = string.Empty;
			}

			ProjectInfo dependentPI = new ProjectInfo(fileName, NantToVSTools.GetRelativeFileName(fileName, mRootPath), sccProjectName, sccProvider, Version, Project.Properties["package.configs"], Project.Properties.Contains("generate-single-config"));
			if (pi.GUID.Equals(dependentPI.GUID))
			{
				if (failOnMissing)
				{
					if (pi.FileName == fileName)
					{
						throw new BuildException(pi.FileName + " can not depend on itself!");
					}
					else
					{
						throw new BuildException("Cannot have two projects with the same name in a single SLN.  Projects are '" + pi.FileName + "' and '" + fileName + "'.");
					}
				}
			}
			// An already registered project is reused and only the edge is added; the edge stores
			// that entry's file name.
			foreach (object key in ProjectInfos.Keys)
			{
				if (((ProjectInfo)ProjectInfos[key]).GUID.Equals(dependentPI.GUID))
				{
					if (!((ProjectInfo)ProjectInfos[key]).FileName.Equals(dependentPI.FileName))
					{
						throw new BuildException("Dependent project " + dependentPI.FileName + " already exists in solution with a different name as " + ((ProjectInfo)ProjectInfos[key]).FileName + "!");
					}
					if (addProjectDependency)
						pi.Depends.Add(((ProjectInfo)ProjectInfos[key]).FileName);
					return;
				}
			}
			ProjectInfo newpi = AddNewProjectInfo(fileName, failOnMissing, depProjectName);
			// IsEASharp is set from package.<dep>.easharp only for newly registered projects. The
			// value is trimmed and compared with "true" ignoring case.
			if ((newpi != null) && Project.Properties.Contains(String.Format("package.{0}.easharp", depProjectName)))
			{
				string EASharpValue = Project.Properties[String.Format("package.{0}.easharp", depProjectName)];
				if (!String.IsNullOrEmpty(EASharpValue) && EASharpValue.Trim().ToLower() == "true")
				{
					newpi.IsEASharp = true;
				}
			}
			// Edges are stored as file names and resolved only in WriteProject, which aborts the
			// solution if a target is missing from ProjectInfos.
			if (addProjectDependency)
				pi.Depends.Add(dependentPI.FileName);
		}

		/// <summary>
		/// Defaults to true. After property expansion only the exact lowercase strings "true" and
		/// "false" are accepted; anything else, including "True", throws.
		/// </summary>
		protected bool GetFailOnMissingAttribute(XmlNode node, string elementName) 
		{
			bool failOnMissing = true;
			XmlAttribute failOnMissingAttribute = node.Attributes["failonmissing"];
			if (failOnMissingAttribute != null)
			{
				string tmp = Project.ExpandProperties(failOnMissingAttribute.InnerText);
				if (tmp != "true" && tmp != "false")
					throw new BuildException("Invalid <" + elementName + "> 'failonmissing' attribute '" + tmp + "'.  Must be either 'true' or 'false'.");
				failOnMissing = (tmp == "true");
			}
			
			return failOnMissing;

		}
		/// <summary>
		/// Evaluates if, or else unless, after property expansion through NAnt's expression
		/// evaluator. With neither attribute present the element is included.
		/// </summary>
		protected bool GetConditionAttribute(XmlNode node, string elementName) 
		{
			XmlAttribute if_attr = node.Attributes["if"];
			XmlAttribute unless_attr = node.Attributes["unless"];
			bool Condition = true;

			if (if_attr == null || unless_attr == null)
			{
				if (if_attr != null)
				{
					Condition = Expression.Evaluate(Project.ExpandProperties(if_attr.InnerText));
				}
				else if (unless_attr != null)
				{
					Condition = !Expression.Evaluate( Project.ExpandProperties(unless_attr.InnerText));
				}
			}
			return Condition;

		}

		/// <summary>
		/// Writes one Project…EndProject block for a registered project: the type GUID derived from
		/// the file extension, the file name without extension as display name, the cleaned
		/// relative path and the brace-wrapped project GUID. A ProjectDependencies section follows,
		/// listing each dependency's GUID as "{G} = {G}". On an unknown type or a dependency
		/// missing from ProjectInfos, it closes the writer and deletes the partial solution before
		/// throwing.
		/// </summary>
		protected void WriteProject(string projectName, StreamWriter slnOut)
        {
            string projGuid = ((ProjectInfo)ProjectInfos[projectName]).GUID;

			// Braces are added only when the GUID has neither, so "ABC" becomes "{ABC}" while
			// "{ABC}" is left alone.
			if(!projGuid.StartsWith("{") && !projGuid.EndsWith("}"))
			{
				projGuid = "{" + projGuid + "}";
			}

            string relFilePath = ((ProjectInfo)ProjectInfos[projectName]).SlnRelFilePath;


            // this simple bit of code is to make this work while master users, and incorporates RenneZa since it can't handle
            // master-use properties in slnmaker.  This code should work for any secondary or master user because
            // we have to point to the specific file in the builddir
            if (NantToVSTools.IsToolConfigBuild(Project.Properties["package.configs"]))
            {
                string ext = Path.GetExtension(relFilePath);
                if (ext == ".vcproj" || ext == ".csproj" || ext == ".fsproj" || ext == ".vcxproj")
                {
                    string justfname = Path.GetFileNameWithoutExtension(relFilePath);
                    string filepath = Path.GetDirectoryName(relFilePath);
                    relFilePath = Path.Combine(filepath, justfname + "-tools" + ext);
                }
            }

			string projTypeGuid;
			try
			{
				projTypeGuid = NantToVSTools.GetVSProjectTypeGUID(relFilePath);
			}
			catch (BuildException be)
			{
				slnOut.Close();
				FileInfo fi = new FileInfo(Output);
				fi.Delete();

				throw be;
			}

			// C# unit-test projects use this fixed type GUID instead of the one derived from the
			// extension.
			if (((ProjectInfo)ProjectInfos[projectName]).IsCSharpUnitTest)
			{
				projTypeGuid = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
			}

            // The display name comes from the possibly "-tools" path, so the suffix shows in the
            // project name too.
            slnOut.WriteLine("Project(\"{0}\") = \"{1}\", \"{2}\", \"{3}\"", projTypeGuid, Path.GetFileNameWithoutExtension(relFilePath), CleanRelativePath(relFilePath), projGuid);
            if (((ProjectInfo)ProjectInfos[projectName]).Depends.Count > 0)
            {
                slnOut.WriteLine("\tProjectSection(ProjectDependencies) = postProject");
            }
            foreach (string dependent in ((ProjectInfo)ProjectInfos[projectName]).Depends)
            {
                if (!ProjectInfos.Contains(dependent))
                {
                    // Remove all traces of the partial solution files that we generated.
                    slnOut.Close();

                    FileInfo solutionFile = new FileInfo(Output);
                    solutionFile.Delete();

                    throw new BuildException("Dependency: '" + dependent + "' for project: '" + projectName + "' is not included in the solution.");
                }

                string depGuid = ((ProjectInfo)ProjectInfos[dependent]).GUID;

				if(!depGuid.StartsWith("{") && !depGuid.EndsWith("}"))
				{
					depGuid = "{" + depGuid + "}";
				}

                slnOut.WriteLine("\t\t{0} = {0}", depGuid);
            }
            if (((ProjectInfo)ProjectInfos[projectName]).Depends.Count > 0)
            {
                slnOut.WriteLine("\tEndProjectSection");
            }
            slnOut.WriteLine("EndProject");
        }

		/// <summary>
		/// Throws unless both attributes are present.
		/// </summary>
		protected void ValidateConfigAttributes(XmlAttribute nameAttribute, XmlAttribute bestmatchAttribute)
		{
			if(nameAttribute == null || bestmatchAttribute == null)
				throw new BuildException("Must specify both 'name' or 'bestmatch' attribute for <config> XML element.");
		}

        /// <summary>
        /// Exact, case-sensitive validation that returns its argument unchanged, so "CSPROJ" is
        /// rejected.
        /// </summary>
        protected string ProjectTypeCheck(string projectType)
        {
            if ((projectType != "vcproj") && (projectType != "csproj") && (projectType != "fsproj"))
            {
                string msg = "Project type '{0}' is unsupported; must be '{1}' or '{2}' or '{3}'";
                string message = string.Format(msg, projectType, "vcproj", "csproj", "fsproj");
                throw new BuildException(message);
            }
            return projectType;
        }

        /// <summary>
        /// A missing type attribute means vcproj; a present one is expanded and validated.
        /// </summary>
        protected string GetProjectType(XmlAttribute typeAttribute)
        {
            string projectType = null;

            if (typeAttribute == null)
            {
                projectType = "vcproj";
            }
            else
            {
                projectType = ProjectTypeCheck(Project.ExpandProperties(typeAttribute.InnerText));
            }
            
            return projectType;
        }

        /// <summary>
        /// Throws when package.&lt;name&gt;.builddir is undefined, so an unknown package name fails
        /// early with the property named in the message.
        /// </summary>
        private string GetBuilddirForProject(string aProj)
        {
            string buildDir = Project.Properties[String.Format("package.{0}.builddir", aProj)];

            if (buildDir == null)
            {
                string msg = String.Format("Property 'package.{0}.builddir' undefined.", aProj);
                throw new BuildException(msg);
            }
            return buildDir;
        }

		/// <summary>
		/// Checks to see whether this config name is one we want to be including in the solution.  For example,
		/// we don't want to be piling in all these gunky Xbox360 configs.
		/// </summary>
		/// <returns></returns>
		protected bool ConfigNameMakesSense(string configName)
		{
			// Expects every config name to contain '|'. configNoSystem is the text before the
			// first '|', configBaseName the text before the first '-', and configBaseSys the text
			// after the first '|'.
			string configNoSystem = configName.Split('|')[0];
			string configBaseName = configName.Split('-')[0];
			string configBaseSys = configName.Split('|')[1];

			// For the two console platforms checked here, only configurations named for that
			// platform pass. For every other platform, console-named configurations, or non-cross
			// ones containing "xbox2", are excluded; "pc-debug|Win32" passes.
			if ((configBaseSys.ToLower() == "xenon") || (configBaseSys.ToLower() == "xbox 360"))
			{
				if ((configBaseName.ToLower() == "xenon") || ((configNoSystem.Contains("xbox2")) && (!configNoSystem.Contains("-cross-"))))
					return true;
				else
					return false;
			}
			else if (configBaseSys.ToLower() == "xbox")
			{
				if (configBaseName.ToLower() == "xbox")
					return true;
				else
					return false;
			}
			else
			{
				if ((configBaseName.ToLower() == "xbox") || (configBaseName.ToLower() == "xenon") || ((configNoSystem.Contains("xbox2")) && (!configNoSystem.Contains("-cross-"))))
					return false;
				else
					return true;
			}
		}

		/// <summary>
		/// Writes two XML files beside the solution: a test-list file that names the run
		/// configuration, lower-cased and substituted for {0}, and the run configuration itself.
		/// The schema namespace year is 2010 for versions 10.0 and 11.0 and 2006 otherwise.
		/// Existing files are overwritten.
		/// </summary>
		protected void WriteUnitTestConfigurationFiles(string vsdmiName, string testrunconfigName)
		{
			string vsdmiFname = Path.Combine(Path.GetDirectoryName(this.Output), vsdmiName);
			string testrunconfigFname = Path.Combine(Path.GetDirectoryName(this.Output), testrunconfigName);

			string vsxmlns = Version == "10.0" || Version == "11.0" ? "2010" : "2006";

			string vsdmiTemplate = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<TestLists xmlns=""http://microsoft.com/schemas/VisualStudio/TeamTest/" + vsxmlns + @""">
  <TestList name=""Lists of Tests"" id=""8c43106b-9dc1-4907-a29f-aa66a61bf5b6"">
     <RunConfiguration id=""18004645-256a-4e97-8af1-7f6b0a4fa907"" name=""Local Test Run"" storage=""{0}"" type=""Microsoft.VisualStudio.TestTools.Common.TestRunConfiguration, Microsoft.VisualStudio.QualityTools.Common,   PublicKeyToken=b03f5f7f11d50a3a"" />
  </TestList>
</TestLists>
";

			using (StreamWriter oFile = new StreamWriter(vsdmiFname))
			{
				oFile.Write(vsdmiTemplate, testrunconfigName.ToLower());
			}

			string testrunconfigTemplate = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<TestRunConfiguration name=""Local Test Run"" id=""18004645-256a-4e97-8af1-7f6b0a4fa907"" xmlns=""http://microsoft.com/schemas/VisualStudio/TeamTest/" + vsxmlns + @""">
   <Description>This is a default test run configuration for a local test run.</Description>
   <TestTypeSpecific />
</TestRunConfiguration>
";
			using (StreamWriter oFile = new StreamWriter(testrunconfigFname))
			{
				oFile.Write(testrunconfigTemplate);
			}

		}

		#endregion

		#region Overriden TaskMembers

		/// <summary>
		/// Writes the solution in a fixed order: the header for the Visual Studio version, Project
		/// blocks, solution folders and test items, then the Global block with test, nesting,
		/// source-control and configuration sections. Instrumentation lines are appended at the
		/// start and at the end when enabled.
		/// </summary>
		protected override void ExecuteTask() 
		{
			Log.WriteLine("{0}Making '{1}.sln'",
				LogPrefix, Path.GetFileNameWithoutExtension(Output));

            NantToVSTools.SetPortable(this.Project);

			// Convert.ToBoolean returns false for a null property value, and throws
			// FormatException for text other than true or false.
			bool bisEnabled = Convert.ToBoolean(Project.Properties["instrument-build"]);
			string bisFileName = Project.Properties["instrument-build-filename"];

			// One GUID per run ties the start and end instrumentation entries together.
			Guid guidID = Guid.NewGuid();
			
			if (bisEnabled)
			{
				// Instrumentation is appended only to a file that already exists; this code never
				// creates it.
				if (File.Exists(bisFileName))
				{
					StreamWriter bisFile = File.AppendText(bisFileName);
					bisFile.WriteLine(@"BIS   /tags/{0}{1}SlnMaker/SlnMaker/Package/[value={0}]", Project.Properties["package.name"], guidID);
					bisFile.WriteLine(@"BIS   /tags/{0}{1}SlnMaker/SlnMaker/MarkerName/[value={0}]", Project.Properties["package.name"], guidID);
					bisFile.WriteLine(@"BIS   /tags/{0}{1}SlnMaker/SlnMaker/StartTime/[value={2}]", Project.Properties["package.name"], guidID, System.DateTime.Now.ToString("M/d/yyyy hh:mm:ss.fff tt"));
					bisFile.WriteLine(@"BIS   /tags/{0}{1}SlnMaker/SlnMaker/Config/[value={2}]", Project.Properties["package.name"], guidID, Project.Properties["config"]);
					bisFile.Close();
				}
			}

			if (!Directory.Exists(mRootPath))
				Directory.CreateDirectory(mRootPath);
            using StreamWriter slnOut = new StreamWriter(Output);
            // Version 7.1 gets format 8.00, 9.0 gets 10.00, 10.0 gets 11.00 and 11.0 gets 12.00.
            // Any other version, including 8.0, gets format 9.00 with the 2005 comment line.
            if (Version == "7.1")
            {
                slnOut.WriteLine("Microsoft Visual Studio Solution File, Format Version 8.00");
            }
            else if (Version == "9.0")
            {
                slnOut.WriteLine("Microsoft Visual Studio Solution File, Format Version 10.00");
                slnOut.WriteLine("# Visual Studio 2008");
            }
			else if (Version == "10.0")
			{
                slnOut.WriteLine("Microsoft Visual Studio Solution File, Format Version 11.00");
				slnOut.WriteLine("# Visual Studio 2010");
			}
			else if (Version == "11.0")
			{
				slnOut.WriteLine("Microsoft Visual Studio Solution File, Format Version 12.00");
				slnOut.WriteLine("# Visual Studio 2011");
			}
			else
            {
                slnOut.WriteLine("Microsoft Visual Studio Solution File, Format Version 9.00");
                slnOut.WriteLine("# Visual Studio 2005");
            }

			// The project whose file shares the solution's base name is written first, checked in
			// the order native, C#, F#; out\P.sln prefers out\P.vcproj. The comparison is an exact
			// key match against ProjectInfos.
			string prefered = null;
			string preferedVcproj = Path.ChangeExtension(Output, "." + VcprojExt);
			string preferedCsproj = Path.ChangeExtension(preferedVcproj, "." + CsprojExt);
			string preferedFsproj = Path.ChangeExtension(preferedVcproj, "." + FsprojExt);

            // Write out the main project first.
			if (ProjectInfos.ContainsKey(preferedVcproj))
            {
                prefered = preferedVcproj;
                WriteProject(prefered, slnOut);
            }
            else if (ProjectInfos.ContainsKey(preferedCsproj))
            {
                prefered = preferedCsproj;
                WriteProject(prefered, slnOut);
            }
            else if (ProjectInfos.ContainsKey(preferedFsproj))
            {
                prefered = preferedFsproj;
                WriteProject(prefered, slnOut);
            }

			bool isUnitTesting = false;
            // Write out the remaining projects
			foreach (string projName in ProjectInfos.Keys)
			{
                if (projName != prefered)
                {
                    WriteProject(projName, slnOut);
                }
			}

            // Unit-test items are considered only for versions 9.0, 10.0 and 11.0.
            if (Version == "9.0" || Version == "10.0" || Version == "11.0")
			{
				foreach (string projName in ProjectInfos.Keys)
				{
					if (((ProjectInfo)ProjectInfos[projName]).IsCSharpUnitTest)
					{
						isUnitTesting = true;
					}
				}
			}

			string solutionItemsGuid = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}";
			string vsmdiName = "";
			string testrunconfigName = "";
			if (solutionFolders != null)
			{
				foreach (SolutionFolders.FolderPath folderPath in this.solutionFolders.FolderPaths.Values)
				{
					// Each folder is written as a project of the folder type GUID, with its files
					// listed as solution items.
					slnOut.WriteLine("Project(\"{0}\") = \"{1}\", \"{2}\", \"{3}\"", solutionItemsGuid, folderPath.FolderName, folderPath.PathName, folderPath.Guid);
					if (folderPath.files.Count > 0)
					{
						slnOut.WriteLine("\tProjectSection(SolutionItems) = postProject");
						foreach (string file in folderPath.files)
						{
							slnOut.WriteLine("\t\t{0} = {0}", file);
						}
						slnOut.WriteLine("\tEndProjectSection");
					}
					slnOut.WriteLine("EndProject");
				}

				// The Solution Items entry lists both test files, and those files are written
				// beside the solution.
				if (isUnitTesting)
				{
					vsmdiName = Path.GetFileNameWithoutExtension(this.Output) + ".vsmdi";
					testrunconfigName = "LocalTestRun.testrunconfig";

					string solGUID = NantToVSTools.MakeGUIDfromString(vsmdiName + "UnitTests");
					slnOut.WriteLine("Project(\"{0}\") = \"{1}\", \"{1}\", \"{2}\"", solutionItemsGuid, "Solution Items", solGUID);
					slnOut.WriteLine("\tProjectSection(SolutionItems) = postProject");
					slnOut.WriteLine("\t\t{0} = {0}", testrunconfigName);
					slnOut.WriteLine("\t\t{0} = {0}", vsmdiName);
					slnOut.WriteLine("\tEndProjectSection");
					slnOut.WriteLine("EndProject");

					WriteUnitTestConfigurationFiles(vsmdiName, testrunconfigName);
				}

				slnOut.WriteLine("Global");

				if (isUnitTesting)
				{
				slnOut.WriteLine("\tGlobalSection(TestCaseManagementSettings) = postSolution");
				slnOut.WriteLine("\t\tCategoryFile = {0}", vsmdiName);
				  slnOut.WriteLine("\tEndGlobalSection");
				}


				// Each child folder and each project is nested under its parent folder's GUID.
				// Project GUIDs are stored without braces, and the format string adds them.
				if (this.solutionFolders.FolderPaths.Count > 0)
				{
					slnOut.WriteLine("\tGlobalSection(NestedProjects) = preSolution");

					foreach (SolutionFolders.FolderPath folderPath in this.solutionFolders.FolderPaths.Values)
					{
						foreach (SolutionFolders.FolderPath child in folderPath.children.Values)
						{
							slnOut.WriteLine("\t\t{0} = {1}", child.Guid, folderPath.Guid);
						}
						foreach (string project in folderPath.projects)
						{
							slnOut.WriteLine("\t\t{{{0}}} = {1}", project, folderPath.Guid);
						}
					}
					slnOut.WriteLine("\tEndGlobalSection");
				}
			}

            // Counts projects whose SccPath, SccProjectName and SccProvider are all non-empty.
            // Without the source-control attribute the name and provider are empty, so this
            // section is omitted.
            int scc = 0;
			foreach (string projName in ProjectInfos.Keys)
			{
                if (((ProjectInfo)ProjectInfos[projName]).SccPath.Length > 0 &&
                    ((ProjectInfo)ProjectInfos[projName]).SccProjectName.Length > 0 &&
                    ((ProjectInfo)ProjectInfos[projName]).SccProvider.Length > 0)
                {
                    scc++;
                }
			}
			
			if (scc > 0)
			{
				slnOut.WriteLine("\tGlobalSection(SourceCodeControl) = preSolution");
				slnOut.WriteLine("\t\tSccNumberOfProjects = {0}", scc);
				int i = 0;
				foreach (string projName in ProjectInfos.Keys)
				{
					if (((ProjectInfo)ProjectInfos[projName]).SccPath.Length != 0 &&
						((ProjectInfo)ProjectInfos[projName]).SccProjectName.Length != 0 &&
						((ProjectInfo)ProjectInfos[projName]).SccProvider.Length != 0)
					{
						string relFileName = ((ProjectInfo)ProjectInfos[projName]).SlnRelFilePath;
						string sccPath = ((ProjectInfo)ProjectInfos[projName]).SccPath;
						string sccProjectName = ((ProjectInfo)ProjectInfos[projName]).SccProjectName;
						string sccProvider = ((ProjectInfo)ProjectInfos[projName]).SccProvider;

						// The directory part of the relative path keeps its trailing separator, so
						// "..\A\B.vcproj" gives "..\A\" and SccPath is appended to it for the
						// local path. Backslashes are then doubled, giving "..\\A\\".
						string sccPath1 = relFileName.Substring(0, relFileName.Length - Path.GetFileName(relFileName).Length);
						string sccPath2 = sccPath1 + sccPath;
						string sccPath3 = relFileName;

						sccPath1 = CleanRelativePath(sccPath1);
						sccPath2 = CleanRelativePath(sccPath2);
						sccPath3 = CleanRelativePath(sccPath3);

						sccPath1 = sccPath1.Replace(@"\", @"\\");
						sccPath2 = sccPath2.Replace(@"\", @"\\");
						sccPath3 = sccPath3.Replace(@"\", @"\\");

						slnOut.WriteLine("\t\tSccProjectUniqueName{0} = {1}", i, sccPath3);
						slnOut.WriteLine("\t\tSccProjectName{0} = {1}", i, sccProjectName);
						slnOut.WriteLine("\t\tSccLocalPath{0} = {1}", i, sccPath2);
						slnOut.WriteLine("\t\tSccProvider{0} = {1}", i, sccProvider);

                        if (Version == "7.1")
                        {
						    slnOut.WriteLine("\t\tCanCheckoutShared = true");
                        }

						slnOut.WriteLine("\t\tSccProjectFilePathRelativizedFromConnection{0} = {1}", i, sccPath1);

						i++;
					}
				}
				slnOut.WriteLine("\tEndGlobalSection");
			}

			// Now add all the configurations that the projects have, disregarding the EASHARP
			// projects as well as those configuations that don't make sense to be in the solution
			// since we're cross building platforms.

			// First dictionary maps all the possible available configs for ALL VCPROJs...
			Hashtable configs = new Hashtable();
			foreach (string projName in ProjectInfos.Keys)
			{
				bool isEasharp = ((ProjectInfo)ProjectInfos[projName]).IsEASharp;
				if (isEasharp == false)
				{
					foreach (string configName in ((ProjectInfo)ProjectInfos[projName]).Configs.Keys)
					{
						if ((!configs.Contains(configName)) && (ConfigNameMakesSense(configName)))
						{
							configs.Add(configName, "");
						}
					}
				}
			}

            if (Version == "7.1")
			{
				slnOut.WriteLine("\tGlobalSection(SolutionConfiguration) = preSolution");
			}
			else
			{
			slnOut.WriteLine("\tGlobalSection(SolutionConfigurationPlatforms) = preSolution");
			}

			// Version 7.1 writes a space instead of '|'; later versions spell AnyCPU as "Any CPU".
			foreach (string config in configs.Keys)
            {
                if (Version == "7.1")
                {
                    slnOut.WriteLine("\t\t{0} = {0}", config.Replace("|", " "));
                }
                else
                {
				    slnOut.WriteLine("\t\t{0} = {0}", config.Replace("AnyCPU", "Any CPU"));
                }			
			}
			slnOut.WriteLine("\tEndGlobalSection");

            if (Version == "7.1")
            {
                slnOut.WriteLine("\tGlobalSection(ProjectConfiguration) = postSolution");
            }
            else
            {
			slnOut.WriteLine("\tGlobalSection(ProjectConfigurationPlatforms) = postSolution");
			}

			if (mMatchConfig != null)
			{
				string message = "{0} The 'matchconfig' attribute is deprecated and will be removed in a future release.";
				Log.WriteLine(message, LogPrefix);
			}

			// For each project and each solution configuration, mappings are tried in order: exact
			// name, then all configurations for IsEASharp projects, then configmap prefixes, then
			// an architecture match, and finally an ActiveCfg-only fallback.
			foreach (string projKey in ProjectInfos.Keys)
			{
				string projGuid = ((ProjectInfo)ProjectInfos[projKey]).GUID;
                bool isEasharp = ((ProjectInfo)ProjectInfos[projKey]).IsEASharp;
                bool isWinRTProgram = ((ProjectInfo)ProjectInfos[projKey]).IsWinRTProgram;

				// AssemblyGUIDIsCurly
				if(!projGuid.StartsWith("{") && !projGuid.EndsWith("}"))
				{
					projGuid = "{" + projGuid + "}";
				}

				Hashtable projConfigs = ((ProjectInfo)ProjectInfos[projKey]).Configs;
				foreach (string config in configs.Keys)
				{
					string slnConfig = config;
                    if (Version == "7.1")
                    {
                        slnConfig = config.Replace("|", " ");
                    }
                    else
                    {
                        slnConfig = config.Replace("AnyCPU", "Any CPU");
                    }
					string slnProjConfig = "";

					// Figure out the best match to the solution's configuration name in the project's registered 
					// project configuration names.
					int pos = config.LastIndexOf('|');
					string configNoSystem = config.Substring(0, pos);
					string configBaseSys = config.Substring(pos);

					if (projConfigs.Contains(config))
					{
                        if (Version == "7.1")
                        {
						    slnProjConfig = config;
                        }
                        else
                        {
                            slnProjConfig =  config.Replace("AnyCPU", "Any CPU");
                        }
						slnOut.WriteLine("\t\t{0}.{1}.ActiveCfg = {2}", projGuid, slnConfig, slnProjConfig);
						slnOut.WriteLine("\t\t{0}.{1}.Build.0 = {2}", projGuid, slnConfig, slnProjConfig);
                        if (isWinRTProgram)
                        {
                            slnOut.WriteLine("\t\t{0}.{1}.Deploy.0 = {2}", projGuid, slnConfig, slnProjConfig);
                        }
					}
                    else if (isEasharp)
                    {
                        // IsEASharp projects contribute no solution configurations, so every one
                        // of their configurations is mapped to each solution configuration, which
                        // writes several lines per solution configuration.
                        foreach (string cfg in projConfigs.Keys)
                        {
                            if (Version == "7.1")
                            {
                                slnProjConfig = cfg;
                            }
                            else
                            {
                                slnProjConfig = cfg.Replace("AnyCPU", "Any CPU");
                            }
                            slnOut.WriteLine("\t\t{0}.{1}.ActiveCfg = {2}", projGuid, slnConfig, slnProjConfig);
                            slnOut.WriteLine("\t\t{0}.{1}.Build.0 = {2}", projGuid, slnConfig, slnProjConfig);
                        }
                    }
					else
					{
                        // For each configmap prefix that the configuration name starts with, the
                        // prefix is replaced by its bestmatch value, and every project
                        // configuration starting with the result plus '|' is mapped. With prefix
                        // "Rel", bestmatch "Release" and configuration "Rel-x|P", the remainder
                        // "-x" gives "Release-x", so project configurations starting "Release-x|"
                        // match.
                        foreach (DictionaryEntry de in mConfigBestMatchMap)
						{
							if (configNoSystem.StartsWith(de.Key.ToString()))
							{
								// There could be a "|<10>" extension on the end of the .ToString().  We need to throw it away, along
								// with the generated name "Release" as in this XML:
								// <config bestmatch="Release|XXXX">Xbox</config>
								string bestMatchConfig = configNoSystem.Substring(de.Key.ToString().Length);

								bestMatchConfig = de.Value.ToString() + bestMatchConfig;

								foreach (string cfg in projConfigs.Keys)
								{
									if (cfg.StartsWith(bestMatchConfig +"|") )
									{
                                        if (Version == "7.1")
                                        {
										    slnProjConfig = cfg;
                                        }
                                        else
                                        {
                                            slnProjConfig = cfg.Replace("AnyCPU", "Any CPU");
                                        }
										slnOut.WriteLine("\t\t{0}.{1}.ActiveCfg = {2}", projGuid, slnConfig, slnProjConfig);
										slnOut.WriteLine("\t\t{0}.{1}.Build.0 = {2}", projGuid, slnConfig, slnProjConfig);
									}
								}
							}
						}
					}
					if (slnProjConfig == "")
					{
						// Try to do an 'architecture' match.
						string configLower = config.ToLower();

						// When nothing has matched and the configuration's platform ends in win32,
						// .net, anycpu or x64, a project configuration whose name part is equal
						// ignoring case is used. The last such match in enumeration order wins.
						if (configLower.EndsWith("win32") || configLower.EndsWith(".net") || configLower.EndsWith("anycpu") || configLower.EndsWith("x64"))
						{
							configLower = configLower.Split('|')[0];
							string projConfigNoSystem = null;

							foreach (string projConfig in projConfigs.Keys)
							{
								projConfigNoSystem = projConfig.Split('|')[0].ToLower();
								if (configLower.Equals(projConfigNoSystem))
								{
									slnProjConfig = projConfig;
								}
							}
							if (slnProjConfig != "")
							{
                                if (Version == "8.0" || Version == "9.0" || Version == "10.0" || Version == "11.0")
                                {
								    slnProjConfig = slnProjConfig.Replace("AnyCPU", "Any CPU");
                                }
								slnOut.WriteLine("\t\t{0}.{1}.ActiveCfg = {2}", projGuid, slnConfig, slnProjConfig);
								slnOut.WriteLine("\t\t{0}.{1}.Build.0 = {2}", projGuid, slnConfig, slnProjConfig);

							}
						}
					} // slnProjConfig == ""
					// For 8.0 and later, a project still unmatched gets only an ActiveCfg line,
					// pointing at the first configuration in enumeration order. It is listed under
					// that solution configuration but has no Build.0 line.
					if ((Version == "8.0") || (Version == "9.0")  || (Version == "10.0")  || (Version == "11.0"))
					{
						if (slnProjConfig == "")
						{
							foreach (string cfg in projConfigs.Keys)
							{
								slnProjConfig = cfg.Replace("AnyCPU", "Any CPU");
								slnOut.WriteLine("\t\t{0}.{1}.ActiveCfg = {2}", projGuid, slnConfig, slnProjConfig);
								break;
							}
						}
					}

				} // configurations loop
			} // for each project

			slnOut.WriteLine("\tEndGlobalSection");

			// Write out Visual Studio 2005/2008 specific sections...
			if (Version == "8.0" || Version == "9.0" || Version == "10.0" || Version == "11.0") 
			{
				// Versions 8.0 and later get the SolutionProperties section; 7.1 instead gets the
				// two empty extensibility sections.
				slnOut.WriteLine("\tGlobalSection(SolutionProperties) = preSolution");
				slnOut.WriteLine("\t\tHideSolutionNode = FALSE");
				slnOut.WriteLine("\tEndGlobalSection");
			}
			if (Version == "7.1") 
			{
				slnOut.WriteLine("\tGlobalSection(ExtensibilityGlobals) = postSolution");
				slnOut.WriteLine("\tEndGlobalSection");
				slnOut.WriteLine("\tGlobalSection(ExtensibilityAddIns) = postSolution"); 
				slnOut.WriteLine("\tEndGlobalSection");
			}
			slnOut.WriteLine("EndGlobal");

			slnOut.Close();

			// The end timestamp is appended only after the solution has been written and closed.
			if (bisEnabled)
			{
				if (File.Exists(bisFileName))
				{
					StreamWriter bisFile = File.AppendText(bisFileName);
					bisFile.WriteLine(@"BIS   /tags/{0}{1}SlnMaker/SlnMaker/EndTime/[value={2}]", Project.Properties["package.name"], guidID, System.DateTime.Now.ToString("M/d/yyyy hh:mm:ss.fff tt"));
					bisFile.Close();
				}
			}
        }
		
		#endregion
	}
}
