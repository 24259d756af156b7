/*
 * Generates an F# MSBuild project file, and sometimes a matching .user file, from task attributes,
 * NAnt project properties and file sets. ExecuteTask builds the whole document in memory through
 * WriteProject_MSBuild, which calls WriteSettings_MSBuild, WriteReferences and WriteFiles in that
 * order, so the property groups come before the reference and file item groups. The text is
 * compared with any file already on disk and written only when it differs, and only then does
 * WriteUserFile run. ExecuteTask fills _commonRootsHash from the source files before the settings
 * are written, because the source-control settings read it. Most defaults are recomputed from
 * project properties on each read rather than stored.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Runtime.InteropServices;

using NAnt.Core;
using NAnt.Core.Attributes;
using NAnt.Core.Logging;
using System.Runtime.InteropServices.ComTypes;


namespace DRASANEX.nantToVSTools
{
    /// <summary>
    /// Makes the class available to build scripts as the nanttofsproj element. Each TaskAttribute,
    /// FileSet and OptionSet attribute below names the XML attribute or child element that fills
    /// the matching property.
    /// </summary>
    [TaskName("nanttofsproj")]
    public class nantToFsproj : Task
    {
        /// <summary>
        /// Starts empty rather than null because its value is used directly: Define calls Replace
        /// on it without a null check.
        /// </summary>
        private string _define = string.Empty;
        /// <summary>
        /// Written as ApplicationIcon exactly as given, so the empty default writes an empty
        /// element.
        /// </summary>
        private string _win32icon = string.Empty;
        /// <summary>
        /// The settings writer reads its Length to decide SignAssembly, so it must not become null.
        /// </summary>
        private string _keyfile = string.Empty;
        /// <summary>
        /// Null means ConfigName falls back to CurrentConfig on every read.
        /// </summary>
        private string _configname;
        private string _doc;
        /// <summary>
        /// Required. Its file name gives AssemblyName, and any %configname% token in it is replaced
        /// once per configuration when OutputPath is written.
        /// </summary>
        private string _output;
        private string _target;
        /// <summary>
        /// Compared with the exact string "true" in the settings writer. Any other value, including
        /// "True" or null, selects the non-debug settings.
        /// </summary>
        private string _debug;
        /// <summary>
        /// The empty string means no root namespace was given. RootNamespace and the settings
        /// writer each fall back differently when it is empty.
        /// </summary>
        private string _rootnamespace = string.Empty;
        private string _prebuildevent = string.Empty;
        private string _postbuildevent = string.Empty;
        /// <summary>
        /// The RunPostBuildEvent setter can only replace this with one of the three accepted
        /// values, so it is never null.
        /// </summary>
        private string _runpostbuildevent = "OnOutputUpdated";
        private string _projroot;
        private string _projname;
        private string _projtype;
        private string _nowarn;
        /// <summary>
        /// Written verbatim into TreatWarningsAsErrors, but only when no warnings-as-errors list is
        /// given.
        /// </summary>
        private string _treatwarningsaserrors = "false";
        private string _workingdir;
        private string _remotemachine;
        private string _commandprogram;
        private string _commandargs;
        private string _warningaserrorlist;
        /// <summary>
        /// When it holds more than blanks, its exact text becomes the contents of a compiler
        /// response file in the project directory.
        /// </summary>
        private string _fscargs;
        private string _targetFrameworkVersion;
        /// <summary>
        /// Null means ConfigPlatform derives the platform from the config-system property on every
        /// read.
        /// </summary>
        private string _configplatform;

        /// <summary>
        /// These file sets and option sets are created here and filled from the task's child
        /// elements. The read-only properties hand back these same instances, so the writers never
        /// see null for them unless a setter assigns null.
        /// </summary>
        private FileSet _references = new FileSet();
        private FileSet _com_references = new FileSet();
        private FileSet _copylocalreferences = new FileSet();
        /// <summary>
        /// Option keys have the form "AssemblyName PackageName" and values are paths to the
        /// referenced project files.
        /// </summary>
        private OptionSet _projectreferences = new OptionSet();
        private OptionSet _webreferences = new OptionSet();
        private OptionSet _copylocalprojectreferences = new OptionSet();
        private FileSet _resources = new FileSet();
        private FileSet _forms = new FileSet();
        private FileSet _sources = new FileSet();
        private FileSet _excludedfiles = new FileSet();
        private bool _perforce;
        private bool _allowunsafeblocks;
        private bool _enableUnmanagedDebugging;
        private bool _disableVSHosting;

        /// <summary>
        /// Keyed by the value GetDriveLetter returns for a path. It stays null when the task has no
        /// source files, in which case the source-control settings receive a null prefix.
        /// </summary>
        private Hashtable _commonRootsHash;


        /// <summary>
        /// Null is reported as an empty string, and WriteUserFile treats the empty string as not
        /// set. A non-empty value becomes StartWorkingDirectory in the .user file.
        /// </summary>
        [TaskAttribute("workingdir", Required = false)]
        public string WorkingDirectory
        {
            get
            {
                if (_workingdir == null)
                {
                    return "";
                }
                return _workingdir;
            }
            set { _workingdir = value; }
        }

        /// <summary>
        /// An empty value is still passed to GetDotNetVersion together with the Visual Studio based
        /// default.
        /// </summary>
        [TaskAttribute("targetframeworkversion", Required = false)]
        public string TargetFrameworkVersion
        {
            get
            {
                if (_targetFrameworkVersion == null)
                {
                    return "";
                }
                return _targetFrameworkVersion;
            }
            set { _targetFrameworkVersion = value; }
        }

        /// <summary>
        /// When true, this alone is enough to make WriteUserFile produce the .user file, and
        /// EnableUnmanagedDebugging is written there as "true".
        /// </summary>
        [TaskAttribute("enableunmanageddebugging", Required = false)]
        public bool EnableUnmanagedDebugging
        {
            get { return _enableUnmanagedDebugging; }
            set { _enableUnmanagedDebugging = value; }
        }

        /// <summary>
        /// When true, each configuration group gets UseVSHostingProcess set to false. When false,
        /// no such element is written.
        /// </summary>
        [TaskAttribute("disablevshosting", Required = false)]
        public bool DisableVSHosting
        {
            get { return _disableVSHosting; }
            set { _disableVSHosting = value; }
        }

        /// <summary>
        /// A non-empty value makes the .user file turn on remote debugging with RemoteDebugMachine
        /// set to this name.
        /// </summary>
        [TaskAttribute("remotemachine", Required = false)]
        public string RemoteMachine
        {
            get
            {
                if (_remotemachine == null)
                {
                    return "";
                }
                return _remotemachine;

            }
            set { _remotemachine = value; }
        }

        /// <summary>
        /// A non-empty value switches the .user file's StartAction from Project to Program and
        /// writes it as StartProgram.
        /// </summary>
        [TaskAttribute("commandprogram", Required = false)]
        public string CommandProgram
        {
            get
            {
                if (_commandprogram == null)
                {
                    return "";
                }
                return _commandprogram;

            }
            set { _commandprogram = value; }
        }

        /// <summary>
        /// A non-empty value is written as StartArguments in the .user file. Null reads as empty,
        /// which WriteUserFile treats as not set.
        /// </summary>
        [TaskAttribute("commandargs", Required = false)]
        public string CommandArgs
        {
            get
            {
                if (_commandargs == null)
                {
                    return "";
                }
                return _commandargs;
            }
            set { _commandargs = value; }
        }

        /// <summary>
        /// May hold several configuration names separated by single spaces. The settings writer
        /// emits one conditional PropertyGroup per name, so "debug release" yields two groups.
        /// Without an explicit value, the name comes from CurrentConfig.
        /// </summary>
        [TaskAttribute("configname", Required = false)]
        public string ConfigName
        {
            get
            {
                if (_configname != null)
                {
                    return _configname;
                }

                return CurrentConfig();
            }

            set { _configname = value; }
        }

        [TaskAttribute("configplatform", Required = false)]
        public string ConfigPlatform
        {
            // An explicit value wins. Otherwise the config-system property decides: "pc64" gives
            // x64, "pc" gives Win32, and anything else, including an unset property, gives AnyCPU.
            get
            {
                if (_configplatform != null)
                {
                    return _configplatform;
                }

                string platform = Project.Properties["config-system"];

                if (platform == "pc64")
                {
                    return "x64";
                }
                else if (platform == "pc")
                {
                    return "Win32";
                }
                else
                {
                    return "AnyCPU";
                }
            }

            set { _configplatform = value; }
        }

        /// <summary>
        /// Converts the configuration platform into a processor value. Win32 or x86 gives x86, and
        /// Win64 or x64 gives x64, compared case-insensitively. Anything else, such as the AnyCPU
        /// default, gives an empty string, and the settings writer then omits PlatformTarget.
        /// </summary>
        public string PlatformTarget
        {
            get
            {
                string proc = string.Empty;
                if (ConfigPlatform != null)
                {
                    if (string.Compare(ConfigPlatform, "Win32", true) == 0 ||
                        string.Compare(ConfigPlatform, "x86", true) == 0)
                    {
                        proc = "x86";
                    }
                    else if (string.Compare(ConfigPlatform, "Win64", true) == 0 ||
                             string.Compare(ConfigPlatform, "x64", true) == 0)
                    {
                        proc = "x64";
                    }
                }
                return proc;
            }
        }

        /// <summary>
        /// Empty by default so the %configname% replacement in the settings writer has a string to
        /// work on. An empty value writes an empty DocumentationFile element.
        /// </summary>
        [TaskAttribute("doc", Required = false)]
        public string Doc
        {
            get
            {
                if (_doc == null)
                {
                    return "";
                }

                return _doc;
            }

            set { _doc = value; }
        }

        /// <summary>
        /// Written unchanged as NoWarn in every configuration group. Null reads as empty.
        /// </summary>
        [TaskAttribute("nowarn", Required = false)]
        public string NoWarn
        {
            get
            {
                if (_nowarn == null)
                {
                    return "";
                }

                return _nowarn;
            }

            set { _nowarn = value; }
        }

        [TaskAttribute("output", Required = true)]
        public string Output
        {
            get { return _output; }
            set { _output = value; }
        }

        /// <summary>
        /// The output file name without its extension, so an output of
        /// "bin/%configname%/Foo.Core.dll" gives "Foo.Core". It also serves as the fallback for
        /// ProjectName and RootNamespace.
        /// </summary>
        private string AssemblyName
        {
            get
            {
                return Path.GetFileNameWithoutExtension(_output);
            }
        }

        /// <summary>
        /// Falls back to AssemblyName. The result names the .fsproj file and the response file,
        /// feeds the project GUID, and forms the default ProjectRoot.
        /// </summary>
        [TaskAttribute("name", Required = false)]
        public string ProjectName
        {
            get
            {
                if (_projname != null)
                {
                    return _projname;
                }

                return AssemblyName;
            }

            set { _projname = value; }
        }


        /// <summary>
        /// Written verbatim as OutputType, so it must already be a value MSBuild accepts.
        /// </summary>
        [TaskAttribute("target", Required = true)]
        public string Target
        {
            get { return _target; }
            set { _target = value; }
        }

        [TaskAttribute("debug", Required = false)]
        public string Debug
        {
            get { return _debug; }
            set { _debug = value; }
        }

        [TaskAttribute("define", Required = false)]
        public string Define
        {
            // Normalizes the raw define list into semicolon-terminated entries.
            get
            {
                // Line breaks are treated as separators, so a multi-line define attribute behaves
                // like a semicolon list.
                string stripBlankLines = _define.Replace(Environment.NewLine, ";").Trim();

                // Empty and whitespace-only entries are dropped, and each kept entry is trimmed
                // and followed by a semicolon. For "A", a line break, "B;;C " the result is
                // "A;B;C;". An empty attribute gives an empty string.
                string[] entries = stripBlankLines.Split(';');
                stripBlankLines = string.Empty;

                foreach (string entry in entries)
                {
                    if (entry.Trim() != string.Empty)
                    {
                        stripBlankLines = stripBlankLines + entry.Trim() + ";";
                    }
                }

                return stripBlankLines;
            }

            set { _define = value; }
        }

        [TaskAttribute("win32icon", Required = false)]
        public string Win32Icon
        {
            get { return _win32icon; }
            set { _win32icon = value; }
        }

        /// <summary>
        /// A non-empty key file makes the settings writer set SignAssembly to True. The path itself
        /// is written unchanged as AssemblyOriginatorKeyFile.
        /// </summary>
        [TaskAttribute("keyfile", Required = false)]
        public string KeyFile
        {
            get { return _keyfile; }
            set { _keyfile = value; }
        }

        [TaskAttribute("projroot", Required = false)]
        public string ProjectRoot
        {
            // Without an explicit value, the package.builddir property joined to ProjectName,
            // recomputed on each read. The setter stores an absolute path resolved against the
            // process's current directory.
            get
            {
                if (_projroot != null)
                {
                    return _projroot;
                }

                return Project.Properties["package.builddir"] + Path.DirectorySeparatorChar + ProjectName;
            }
            set { _projroot = Path.GetFullPath(value); }
        }

        [TaskAttribute("projtype", Required = false)]
        public string ProjType
        {
            get
            {
                return _projtype;
            }
            set { _projtype = value; }
        }

        [TaskAttribute("rootnamespace", Required = false)]
        public string RootNamespace
        {
            get
            {
                // Falls back to the assembly name. ConvertNamespaceToLinkPath strips this value
                // from designer namespaces, while the settings writer uses its own fallback to the
                // project name.
                if (_rootnamespace != string.Empty)
                {
                    return _rootnamespace;
                }

                return AssemblyName;
            }
            set { _rootnamespace = value; }
        }

        [TaskAttribute("prebuildevent", Required = false)]
        public string PreBuildEvent
        {
            get { return _prebuildevent; }
            set { _prebuildevent = value; }
        }

        [TaskAttribute("postbuildevent", Required = false)]
        public string PostBuildEvent
        {
            get { return _postbuildevent; }
            set { _postbuildevent = value; }
        }

        [TaskAttribute("runpostbuildevent", Required = false)]
        public string RunPostBuildEvent
        {
            get { return _runpostbuildevent; }
            set
            {
                // Any other value, null included, is ignored silently and the previous value stays
                // in place.
                switch (value)
                {
                    case "OnBuildSuccess":
                    case "OnOutputUpdated":
                    case "Always":
                        _runpostbuildevent = value;
                        break;
                }
            }
        }

        /// <summary>
        /// Written as Reference items whose Private flag is False.
        /// </summary>
        [FileSet("references", Required = false)]
        public FileSet References
        {
            get { return _references; }
        }

        /// <summary>
        /// Written like References, but with Private True, unless an AssemblyFolderKey property
        /// exists for the file.
        /// </summary>
        [FileSet("copylocalreferences", Required = false)]
        public FileSet CopyLocalReferences
        {
            get { return _copylocalreferences; }
        }

        /// <summary>
        /// Each file must be a type library on disk. WriteComReferences reads its name, GUID,
        /// version and locale to build a COMReference item.
        /// </summary>
        [FileSet("comreferences", Required = false)]
        public FileSet ComReferences
        {
            get { return _com_references; }
        }

        /// <summary>
        /// Each option maps a reference name to its service URL.
        /// </summary>
        [OptionSet("webreferences", Required = false)]
        public OptionSet WebReferences
        {
            get { return _webreferences; }
            set { _webreferences = value; }
        }

        [OptionSet("projectreferences", Required = false)]
        public OptionSet ProjectReferences
        {
            get { return _projectreferences; }
            set { _projectreferences = value; }
        }

        /// <summary>
        /// Same key and value format as ProjectReferences. Items written from this set carry
        /// Private True.
        /// </summary>
        [OptionSet("copylocalprojectreferences", Required = false)]
        public OptionSet CopyLocalProjectReferences
        {
            get { return _copylocalprojectreferences; }
            set { _copylocalprojectreferences = value; }
        }

        [FileSet("resources", Required = false)]
        public FileSet Resources
        {
            get { return _resources; }
        }

        [FileSet("forms", Required = false)]
        public FileSet Forms
        {
            get { return _forms; }
        }

        /// <summary>
        /// Written as Content items, not Compile items.
        /// </summary>
        [FileSet("excludedfiles", Required = false)]
        public FileSet ExcludedFiles
        {
            get { return _excludedfiles; }
            set { _excludedfiles = value; }
        }


        /// <summary>
        /// Source files are written as Compile items in this file set's order.
        /// </summary>
        [FileSet("sources", Required = false)]
        public FileSet Sources
        {
            get { return _sources; }
        }

        /// <summary>
        /// Records every file of the set under a backslash-separated name, with excludeFiles as its
        /// value. A name seen twice keeps the later flag. The hashtable's comparer decides whether
        /// names differing only in case collide.
        /// </summary>
        public void AddFileSetToHashtable(Hashtable filesHash, FileSet fileSet, bool excludeFiles)
        {
            foreach (FileItem item in fileSet.FileItems)
            {
                string fileName = item.FileName.Replace('/', '\\');
                filesHash[fileName] = excludeFiles;
            }
        }

        /// <summary>
        /// Asked of the helper on every read. Settings, ToolsVersion and the framework default all
        /// branch on exact strings such as "9.0", "10.0" and "11.0".
        /// </summary>
        public string Version
        {
            get { return NantToVSTools.GetVisualStudioVersion(Project); }
        }

        /// <summary>
        /// When true, the settings writer adds source-control settings using the common root prefix
        /// for the package directory's drive.
        /// </summary>
        [TaskAttribute("perforce", Required = false)]
        public bool IsUsingPerforce
        {
            get { return _perforce; }
            set { _perforce = value; }
        }

        [TaskAttribute("allowunsafe", Required = false)]
        public bool AllowUnsafeBlocks
        {
            get { return _allowunsafeblocks; }
            set { _allowunsafeblocks = value; }
        }

        /// <summary>
        /// Free text, written as-is. It is ignored when the warnings-as-errors list is non-empty,
        /// because that list forces this flag to false.
        /// </summary>
        [TaskAttribute("warningsaserrors", Required = false)]
        public string TreatWarningsAsErrors
        {
            get { return _treatwarningsaserrors; }
            set { _treatwarningsaserrors = value; }
        }

        [TaskAttribute("warningsaserrors.list", Required = false)]
        public string WarningsAsErrors
        {
            // A list of only blanks counts as absent, so the settings writer falls back to
            // TreatWarningsAsErrors.
            get
            {
                if (_warningaserrorlist != null && _warningaserrorlist.Trim().Length > 0)
                {
                    return _warningaserrorlist;
                }

                return "";
            }
            set { _warningaserrorlist = value; }
        }


        [TaskAttribute("fscargs", Required = false)]
        public string FscArgs
        {
            get
            {
                return _fscargs;
            }
            set { _fscargs = value; }
        }



        /// <summary>
        /// Determines if a required project reference needs to exists in the project file.
        /// </summary>
        private bool ProjectReferenceNeeded(
            string pref,
            string prefPkg,
            Hashtable assemblies)
        {
            // A reference into the package being built is always kept.
            if (prefPkg == Project.Properties["package.name"])
            {
                return true;
            }

            // The cache holds one hashtable of lowercased assembly names per package. It is built
            // from the named file set the first time that package is seen.
            if (!assemblies.Contains(prefPkg))
            {
                // When the package has no named assemblies file set, nothing is cached and the
                // reference is kept. A later call for the same package repeats this lookup.
                if (Project.NamedFileSets["package." + prefPkg + ".assemblies"] != null)
                {
                    Hashtable assemblyContents = new Hashtable();

                    FileSet fileset = Project.NamedFileSets["package." + prefPkg + ".assemblies"];
                    // This changes the shared named file set itself, so later users of it also
                    // tolerate missing files.
                    fileset.FailOnMissingFile = false;
                    foreach (FileItem item in fileset.FileItems)
                    {
                        // Only the base name is compared. For example, "lib/Foo.dll" is stored as
                        // "foo", so a reference named "Foo" in that package is kept.
                        string file = Path.GetFileNameWithoutExtension(item.FullPath);
                        assemblyContents[file.ToLower()] = "";
                    }

                    assemblies[prefPkg] = assemblyContents;

                    if (!assemblyContents.Contains(pref.ToLower()))
                    {
                        return false;
                    }
                }
            }
            else
            {
                // Case-insensitive check against the cached names. A reference missing from its
                // package's assembly list is left out of the project.
                if (!((Hashtable)assemblies[prefPkg]).Contains(pref.ToLower()))
                {
                    return false;
                }
            }

            return true;
        }



        /// <summary>
        /// The default framework is v4.0 for Visual Studio 10.0, v4.5 for 11.0 and v3.5 otherwise.
        /// The final choice, together with the targetframeworkversion attribute, is left to
        /// GetDotNetVersion.
        /// </summary>
        public string DotNetVersion
        {
            get
            {
                string targetFramework = "v3.5";
                if (Version == "10.0")
                {
                    targetFramework = "v4.0";
                }
                else if (Version == "11.0")
                {
                    targetFramework = "v4.5";
                }
                return NantToVSTools.GetDotNetVersion(Project, targetFramework, TargetFrameworkVersion);
            }
        }


        /// <summary>
        /// With PreserveSig false, a failing HRESULT from oleaut32 is raised as an exception, which
        /// WriteComReferences turns into a BuildException.
        /// </summary>
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void LoadTypeLibEx(String strTypeLibName, REGKIND regKind, out ITypeLib typeLib);


        /// <summary>
        /// Reports UTF-8 as its encoding, so the XML declaration written through it says utf-8
        /// instead of the utf-16 a plain StringWriter would report. That matches the UTF-8 encoding
        /// used to write the file.
        /// </summary>
        private sealed class StringWriterUTF8 : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }

        /// <summary>
        /// Only RegKind_None is passed, so loading a type library for its attributes does not
        /// register it.
        /// </summary>
        private enum REGKIND
        {
            RegKind_Default = 0,
            RegKind_Register = 1,
            RegKind_None = 2
        }


        private string CurrentConfig()
        {
            // With config "debug" and easharp.native.config_platform "x86", the result is
            // "debug-native-x86". Without the second property it is the config property alone.
            if (Project.Properties.Contains("easharp.native.config_platform"))
            {
                return Project.Properties["config"] + "-native-" +
                         Project.Properties["easharp.native.config_platform"];
            }
            return Project.Properties["config"];
        }


        /// <summary>
        /// Checks whether current build is for unit testing or not.
        /// </summary>
        private bool IsUnitTest()
        {
            // Looks up "<group>.fsproj.unittest", with the group from the groupname property or
            // "runtime" when that property is unset or empty. A value that is missing or does not
            // parse as a boolean gives false. For example, "runtime.fsproj.unittest" set to "true"
            // returns true.
            bool isUnitTest = false;
            string groupName = "runtime";
            if (Project.Properties.Contains("groupname"))
            {
                groupName = Project.Properties["groupname"];
            }
            if (string.IsNullOrEmpty(groupName))
            {
                groupName = "runtime";
            }
            string unitTestGroup = string.Format("{0}.fsproj.unittest", groupName);
            if (Project.Properties.Contains(unitTestGroup) && !bool.TryParse(Project.Properties[unitTestGroup], out isUnitTest))
            {
                isUnitTest = false;
            }
            return isUnitTest;
        }



        #region MSBUILD TASK SPECIFIED METHODS

        /// <summary>
        /// Writes the global property group, one conditional property group per configuration name,
        /// the F# targets import, and a final group with the build events.
        /// </summary>
        protected void WriteSettings_MSBuild(
            XmlTextWriter writer,
            string fsprojPath)
        {
            writer.WriteStartElement("PropertyGroup");
            writer.WriteElementString("ProductVersion", NantToVSTools.GetVisualStudioProductVersion(Version));
            writer.WriteElementString("SchemaVersion", "2.0");
            // The project GUID is derived from ProjectName through MakeGUIDfromString.
            // WriteProjectReferences uses the same helper on referenced assembly names.
            writer.WriteElementString("ProjectGuid", NantToVSTools.MakeGUIDfromString(ProjectName));

            // The Condition only applies the default when no configuration is passed to MSBuild.
            // The default is CurrentConfig, not ConfigName, so an explicit configname attribute
            // does not change it.
            writer.WriteStartElement("Configuration");
            writer.WriteAttributeString("Condition", " '$(Configuration)' == '' ");
            writer.WriteString(CurrentConfig());
            writer.WriteEndElement();

            writer.WriteStartElement("Platform");
            writer.WriteAttributeString("Condition", " '$(Platform)' == '' ");
            writer.WriteString(ConfigPlatform);
            writer.WriteEndElement();

            writer.WriteElementString("ApplicationIcon", _win32icon);

            writer.WriteElementString("AssemblyKeyContainerName", "");
            writer.WriteElementString("AssemblyName", Path.GetFileNameWithoutExtension(_output));
            // Boolean ToString gives "True" or "False", depending on whether a key file was given.
            writer.WriteElementString("SignAssembly", (_keyfile.Length != 0).ToString());
            writer.WriteElementString("AssemblyOriginatorKeyFile", _keyfile);
            writer.WriteElementString("DefaultClientScript", "JScript");
            writer.WriteElementString("DefaultHTMLPageLayout", "Grid");
            writer.WriteElementString("DefaultTargetSchema", "IE50");
            writer.WriteElementString("DelaySign", "false");
            writer.WriteElementString("OutputType", _target);
            // The framework version, and with it the unit-test project type GUIDs, are written
            // only for these three Visual Studio versions.
            if (Version == "9.0" || Version == "10.0" || Version == "11.0")
            {
                writer.WriteElementString("TargetFrameworkVersion", DotNetVersion);
                if (IsUnitTest())
                {
                    writer.WriteElementString("ProjectTypeGuids", @"{3AC096D0-A1C2-E12C-1390-A8335801FDAB};{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}");
                }
            }
            // This reads the raw field, not the RootNamespace property. When no root namespace is
            // given, the project name is written: the "name" attribute, else the assembly name.
            if (_rootnamespace.Length == 0)
                writer.WriteElementString("RootNamespace", ProjectName);
            else
                writer.WriteElementString("RootNamespace", _rootnamespace);
            writer.WriteElementString("RunPostBuildEvent", _runpostbuildevent);
            writer.WriteElementString("StartupObject", "");
            writer.WriteElementString("FileUpgradeFlags", "");
            writer.WriteElementString("UpgradeBackupLocation", "");


            // The prefix lookup needs _commonRootsHash, which ExecuteTask fills before this method
            // runs. It stays null when there were no sources.
            if (IsUsingPerforce)
            {
                string projectDrive = NantToVSTools.GetDriveLetter(Project.Properties["package.dir"]);
                string prefix = null;
                if (_commonRootsHash != null)
                {
                    prefix = (string)_commonRootsHash[projectDrive];
                }
                NantToVSTools.WritePerforceSettings(writer, ProjectRoot, prefix, fsprojPath, Version);
            }

            writer.WriteEndElement();

            // Split on single spaces, so "debug release" produces a group conditioned on
            // 'debug|x64' and another on 'release|x64' when the platform is x64.
            foreach (string configname in ConfigName.Split(' '))
            {
                writer.WriteStartElement("PropertyGroup");
                writer.WriteAttributeString("Condition", string.Format(" '$(Configuration)|$(Platform)' == '{0}|{1}' ",
                    configname, ConfigPlatform));

                // The debug branch prepends TRACE and DEBUG to the user defines and turns off
                // optimization and tail calls. The other branch writes the defines alone and turns
                // both on.
                if (_debug == "true")
                {
                    writer.WriteElementString("DefineConstants", "TRACE;DEBUG;" + Define);
                    writer.WriteElementString("DebugSymbols", "true");
                    writer.WriteElementString("Optimize", "false");
                    writer.WriteElementString("Tailcalls", "false");
                }
                else
                {
                    writer.WriteElementString("DefineConstants", Define);
                    writer.WriteElementString("DebugSymbols", "false");
                    writer.WriteElementString("Optimize", "true");
                    writer.WriteElementString("Tailcalls", "true");
                }

                // The token is replaced before the path is made relative to the project root, and
                // then only the directory part is kept. For the output
                // "build/%configname%/Foo.dll" and configuration "debug", the result is the
                // relative form of "build/debug".
                writer.WriteElementString("OutputPath", Path.GetDirectoryName(
                    NantToVSTools.GetRelativeToProjectRoot(Output.Replace("%configname%", configname), ProjectRoot)));

                writer.WriteElementString("AllowUnsafeBlocks",
                                          _allowunsafeblocks ? "true" : "false");
                writer.WriteElementString("BaseAddress", "285212672");
                writer.WriteElementString("CheckForOverflowUnderflow", "false");
                writer.WriteElementString("ConfigurationOverrideFile", "");
                writer.WriteElementString("DocumentationFile", Doc.Replace("%configname%", configname));
                writer.WriteElementString("FileAlignment", "4096");
                writer.WriteElementString("NoStdLib", "false");
                writer.WriteElementString("NoWarn", NoWarn);
                writer.WriteElementString("RegisterForComInterop", "false");
                writer.WriteElementString("RemoveIntegerChecks", "false");

                // A non-empty list writes TreatWarningsAsErrors as false and names only the listed
                // warnings. Without a list, the attribute value is written instead.
                if (WarningsAsErrors.Length > 0)
                {
                    writer.WriteElementString("TreatWarningsAsErrors", "false");
                    writer.WriteElementString("WarningsAsErrors", WarningsAsErrors);
                }
                else
                {
                    writer.WriteElementString("TreatWarningsAsErrors", TreatWarningsAsErrors);
                }

                writer.WriteElementString("WarningLevel", "4");

                if (DisableVSHosting)
                {
                    writer.WriteElementString("UseVSHostingProcess", "false");                    
                }

                if (_debug == "true")
                {
                    writer.WriteElementString("DebugType", "full");
                }
                else
                {
                    writer.WriteElementString("DebugType", "none");
                }

                // Skipped when the platform maps to no processor, so AnyCPU configurations carry
                // no PlatformTarget element.
                if (PlatformTarget != null && PlatformTarget.Length > 0)
                {
                    writer.WriteElementString("PlatformTarget", PlatformTarget);
                }

                // Only arguments that are not blank produce a response file and a
                // CompilerResponseFile element.
                if (_fscargs != null && !String.IsNullOrEmpty(NantToVSTools.TrimBlanks(_fscargs)))
                {
                    // The name uses the config property, not the loop's configuration name, so
                    // every configuration group points to the same response file.
                    string responseFilename = ProjectName + "_" + Project.Properties["config"] + ".rsp";
                    string responsePathname = ProjectRoot + Path.DirectorySeparatorChar + responseFilename;

                    bool write = true;
                    // The file is rewritten only when its text differs from the arguments, which
                    // leaves an unchanged file's timestamp as it was.
                    if (File.Exists(responsePathname))
                    {
                        StreamReader sr = new StreamReader(responsePathname);
                        string contents = sr.ReadToEnd();
                        write = contents != _fscargs;
                        sr.Close();
                    }
                    if (write)
                    {
                        Log.WriteLineIf(Verbose, LogPrefix + "Updating response file '{0}'", responsePathname);
                        StreamWriter sw = new StreamWriter(responsePathname, false, Encoding.UTF8);
                        sw.Write(_fscargs);
                        sw.Close();
                    }
                    else
                    {
                        Log.WriteLineIf(Verbose, LogPrefix + "Skipping update of response file '{0}'", responsePathname);
                    }

                    // The response file is referenced by its bare name, relative to the project
                    // directory where it was written.
                    writer.WriteElementString("CompilerResponseFile", responseFilename);
                }



                writer.WriteEndElement();

            }


            // The targets import is placed after the configuration groups and before the
            // build-event group.
            writer.WriteStartElement("Import");
            writer.WriteAttributeString("Project", @"$(MSBuildExtensionsPath32)\FSharp\1.0\Microsoft.FSharp.targets");
            writer.WriteEndElement();

            // Build events are attached only to the configuration from CurrentConfig, not to every
            // name in ConfigName.
            writer.WriteStartElement("PropertyGroup");
            writer.WriteAttributeString("Condition", string.Format(" '$(Configuration)|$(Platform)' == '{0}|{1}' ",
                    CurrentConfig(), ConfigPlatform));
            writer.WriteElementString("PreBuildEvent", _prebuildevent);
            writer.WriteElementString("PostBuildEvent", _postbuildevent);
            writer.WriteEndElement();


        }



        /// <summary>
        /// Writes plain references, copy-local references, project references and copy-local
        /// project references into one item group, followed by separate COM and web reference
        /// groups.
        /// </summary>
        protected void WriteReferences(XmlTextWriter writer)
        {
            writer.WriteStartElement("ItemGroup");            
            // When the package's slngeneratormode property exists, the group is limited to the
            // current configuration and platform. WriteComReferences and WriteFiles add the same
            // condition to their groups.
            if (Project.Properties.Contains("package." + Project.Properties["package.name"] + ".slngeneratormode"))
            {
                writer.WriteAttributeString("Condition", string.Format(" '$(Configuration)|$(Platform)' == '{0}|{1}' ", CurrentConfig(), ConfigPlatform));
            }
            WriteRegularReferences(writer, References, false);
            WriteRegularReferences(writer, CopyLocalReferences, true);
            WriteProjectReferences(writer, ProjectReferences, false);
            WriteProjectReferences(writer, CopyLocalProjectReferences, true);

            // WriteFullEndElement emits an explicit closing tag even when no reference was
            // written, instead of a self-closing element.
            writer.WriteFullEndElement();

            WriteComReferences(writer, ComReferences);
            WriteWebReferences(writer, WebReferences);
        }


        protected void WriteComReferences(XmlTextWriter writer, FileSet refs)
        {
            // Write com references, if any
            if (refs.FileItems.Count > 0)
            {
                writer.WriteStartElement("ItemGroup");
                if (Project.Properties.Contains("package." + Project.Properties["package.name"] + ".slngeneratormode"))
                {
                    writer.WriteAttributeString("Condition", string.Format(" '$(Configuration)|$(Platform)' == '{0}|{1}' ", CurrentConfig(), ConfigPlatform));
                }

                foreach (FileItem item in refs.FileItems)
                {
                    // A missing type library stops the build instead of producing a partial
                    // project.
                    if (!File.Exists(item.FileName))
                    {
                        string message = string.Format("Unable to generate interop assembly for COM " +
                            "reference, file '{0}' not found", item.FileName);

                        throw new BuildException(message);
                    }

                    ITypeLib typelib = null;
                    try
                    {
                        // The library is loaded only to read its metadata, and it is not
                        // registered.
                        LoadTypeLibEx(item.FileName, REGKIND.RegKind_None, out typelib);
                    }
                    catch (Exception e)
                    {
                        string message = string.Format("Unable to generate interop assembly for" +
                                                     " COM reference '{0}'.", item.FileName, e);

                        throw new BuildException(message);
                    }
                    if (typelib == null)
                    {
                        string message = string.Format("Unable to generate interop assembly for" +
                                                     " COM reference '{0}'.", item.FileName);

                        throw new BuildException(message);
                    }

                    string Name;
                    // Index -1 asks ITypeLib for the library's own documentation, and Name
                    // receives the library name, which becomes the item's Include.
                    typelib.GetDocumentation(-1, out Name, out _, out _, out _);

                    IntPtr libptr = IntPtr.Zero;
                    // GetLibAttr returns a native TYPELIBATTR block. It is copied into managed
                    // memory before ReleaseTLibAttr frees it, so attr stays valid for the writes
                    // below.
                    typelib.GetLibAttr(out libptr);

                    TYPELIBATTR attr = (TYPELIBATTR)Marshal.PtrToStructure(libptr, typeof(TYPELIBATTR));
                    Guid LIBID = attr.guid;
                    typelib.ReleaseTLibAttr(libptr);

                    writer.WriteStartElement("COMReference");
                    writer.WriteAttributeString("Include", NantToVSTools.NormalizePath(Name));
                    // The GUID is written in braces, with the major and minor version and locale
                    // taken from the library attributes, and marked for wrapping with tlbimp.
                    writer.WriteElementString("Guid", "{" + LIBID.ToString() + "}");
                    writer.WriteElementString("VersionMajor", attr.wMajorVerNum.ToString());
                    writer.WriteElementString("VersionMinor", attr.wMinorVerNum.ToString());
                    writer.WriteElementString("Lcid", attr.lcid.ToString());
                    writer.WriteElementString("Isolated", "False");
                    writer.WriteElementString("WrapperTool", "tlbimp");
                    writer.WriteEndElement();

                }

                writer.WriteFullEndElement();
            }
        }

        /// <summary>
        /// Writes three item groups: the folder entry, one WebReferenceUrl per reference, and one
        /// pair of None items per reference.
        /// </summary>
        protected void WriteWebReferences(XmlTextWriter writer, OptionSet webrefs)
        {
            // Write web references, if any
            if (webrefs.Options.Count > 0)
            {
                // All references live under this folder. RelPath joins it with the reference name
                // using the platform separator, for example "webreferences\Svc" for a reference
                // named "Svc".
                string dir = "webreferences";

                writer.WriteStartElement("ItemGroup");

                writer.WriteStartElement("WebReferences");
                writer.WriteAttributeString("Include", NantToVSTools.NormalizePath(dir));
                writer.WriteEndElement();

                writer.WriteEndElement();

                writer.WriteStartElement("ItemGroup");

                // The URL is used both as the item's Include and as UpdateFromURL, with dynamic
                // URL behaviour.
                foreach (DictionaryEntry entry in webrefs.Options)
                {
                    string name = entry.Key.ToString();
                    string url = (string)entry.Value;

                    writer.WriteStartElement("WebReferenceUrl");
                    writer.WriteAttributeString("Include", NantToVSTools.NormalizePath(url));
                    writer.WriteElementString("UrlBehavior", "Dynamic");
                    writer.WriteElementString("RelPath", Path.Combine(dir, name));
                    writer.WriteElementString("UpdateFromURL", url);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();

                writer.WriteStartElement("ItemGroup");

                foreach (DictionaryEntry entry in webrefs.Options)
                {
                    string name = entry.Key.ToString();
                    string url = (string)entry.Value;

                    string webrefdir = Path.Combine(dir, name);

                    string refmap = Path.Combine(webrefdir, "Reference.map");
                    // The second None item is named after the last segment of the URL without its
                    // extension. A URL ending in "Service.asmx" under the reference "Svc" gives
                    // "webreferences\Svc\Service" next to "webreferences\Svc\Reference.map".
                    string webreffile = Path.Combine(webrefdir, Path.GetFileNameWithoutExtension(url));

                    writer.WriteStartElement("None");
                    writer.WriteAttributeString("Include", refmap);
                    writer.WriteElementString("Generator", "MSDiscoCodeGenerator");
                    writer.WriteElementString("LastGenOutput", "Reference.cs");
                    writer.WriteEndElement();

                    writer.WriteStartElement("None");
                    writer.WriteAttributeString("Include", webreffile);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }




        /// <summary>
        /// Writes one Reference item per file in refs, except files that are suppressed or provided
        /// by a package reached through a project reference. doCopyRefs becomes the Private value,
        /// "True" or "False".
        /// </summary>
        protected void WriteRegularReferences(XmlTextWriter writer, FileSet refs,
            bool doCopyRefs)
        {
            string priv = doCopyRefs.ToString();
            ArrayList projArray = new ArrayList();

            // Collects each distinct package name from both project reference sets. The regex
            // takes the text after the last space, and a key with no space yields an empty name,
            // which is still added.
            foreach (DictionaryEntry entry in ProjectReferences.Options)
            {
                Match pkg = Regex.Match(entry.Key.ToString(), @"(.+) (.+)");
                string pkgName = pkg.Groups[2].ToString();
                if (!projArray.Contains(pkgName))
                {
                    projArray.Add(pkgName);
                }
            }

            foreach (DictionaryEntry entry in CopyLocalProjectReferences.Options)
            {
                Match pkg = Regex.Match(entry.Key.ToString(), @"(.+) (.+)");
                string pkgName = pkg.Groups[2].ToString();
                if (!projArray.Contains(pkgName))
                {
                    projArray.Add(pkgName);
                }
            }
         
            // Written with the plain references only, so it appears once.
            if (IsUnitTest() && !doCopyRefs)
            {
                writer.WriteStartElement("Reference");
                writer.WriteAttributeString("Include", "Microsoft.VisualStudio.QualityTools.UnitTestFramework");
                writer.WriteEndElement();
            }

            // The suppressed list is split on single spaces and matched by exact, case-sensitive
            // base name.
            string[] supressedAssemblies = new string[0];
            if (Project.Properties.Contains("runtime.supressedBuildModules"))
            {
                string supressedBuildModules = Project.Properties["runtime.supressedBuildModules"];
                supressedAssemblies = supressedBuildModules.Split(new char[] { ' ' });
            }

            foreach (FileItem item in refs.FileItems)
            {
                bool add = true;
                string fileFrom = Path.GetFileNameWithoutExtension(item.FileName);
                // A reference is left out when any referenced package's
                // "<pkg>.runtime.buildmodules.all" property lists its base name. For example,
                // "Foo.dll" is skipped if package Bar's list contains "Foo".
                foreach (string pkg in projArray)
                {
                    if (Project.Properties.Contains(pkg + ".runtime.buildmodules.all"))
                    {

                        string allOutput = Project.Properties[pkg + ".runtime.buildmodules.all"];
                        if (SlnMaker.ListContainsString(allOutput, fileFrom))
                        {
                            add = false;
                            break;
                        }
                    }
                }
                if (add && (-1 == Array.IndexOf(supressedAssemblies, fileFrom)))
                {

                    writer.WriteStartElement("Reference");
                    writer.WriteAttributeString("Include", fileFrom);
                    writer.WriteElementString("Name", fileFrom);
                    // As-is items keep the path exactly as given in HintPath, and other items are
                    // expanded to an absolute path.
                    if (item.AsIs)
                    {
                        writer.WriteElementString("HintPath", item.FileName);
                    }
                    else
                    {
                        writer.WriteElementString("HintPath", Path.GetFullPath(item.FileName));
                    }

                    string assemblyFileName = Path.GetFileName(item.FileName);

                    if (Project.Properties.Contains(assemblyFileName + ".AssemblyFolderKey"))
                    {
                        writer.WriteElementString("AssemblyFolderKey", Project.Properties[assemblyFileName + ".AssemblyFolderKey"]);
                    }
                    else
                    {
                        writer.WriteElementString("Private", priv);
                    }

                    writer.WriteEndElement();
                }
            }
        }


        /// <summary>
        /// Writes one ProjectReference per option that ProjectReferenceNeeded keeps. Each call
        /// starts a fresh package cache, so the plain and copy-local calls each read the package
        /// file sets again.
        /// </summary>
        protected void WriteProjectReferences(XmlTextWriter writer, OptionSet projRefs,
            bool doCopyRefs)
        {
            string priv = doCopyRefs.ToString();

            // This hash contains project & package names assemblies fetched.
            Hashtable assemblies = new Hashtable();

            foreach (DictionaryEntry entry in projRefs.Options)
            {
                string relAssemblyName = (string)entry.Key;
                string pkgName = "";

                // The greedy first group takes everything up to the last space. "Foo Core Pkg"
                // gives assembly "Foo Core" and package "Pkg". Without a space, the whole key
                // stays the assembly name and the package name is empty.
                Match pkg = Regex.Match(relAssemblyName, @"(.+) (.+)");
                if (pkg.Success)
                {
                    // Use groups from the regex to get
                    // relative dll name and package name.
                    relAssemblyName = pkg.Groups[1].ToString();
                    pkgName = pkg.Groups[2].ToString();
                }

                string name = (string)entry.Value;

                // The project path is lowercased before being written as the Include.
                name = name.ToLower();

                // With an empty package name, the key does not match the building package, so the
                // cache and file set lookups decide whether the reference is kept.
                if (!ProjectReferenceNeeded(relAssemblyName, pkgName, assemblies))
                {
                    continue;
                }

                writer.WriteStartElement("ProjectReference");
                writer.WriteAttributeString("Include", NantToVSTools.NormalizePath(name));
                writer.WriteElementString("Project", NantToVSTools.MakeGUIDfromString(relAssemblyName));
                writer.WriteElementString("Name", relAssemblyName);
                // doCopyRefs true writes "True", and false writes priv, which is "False".
                writer.WriteElementString("Private", doCopyRefs ? "True" : priv);
                writer.WriteEndElement();

            }
        }



        /// <summary>
        /// Collects source, resource and form files keyed by their project-relative path without
        /// the extension, then writes resources, forms, sources and excluded files in that order
        /// inside one item group.
        /// </summary>
        protected void WriteFiles(XmlTextWriter writer)
        {
            ArrayList sourceFilesArrayList = new ArrayList();
            Hashtable sourceFilesHash = new Hashtable();

            ArrayList resourceFilesArrayList = new ArrayList();
            Hashtable resourceFilesHash = new Hashtable();

            ArrayList formFilesArrayList = new ArrayList();


            foreach (FileItem item in _sources.FileItems)
            {
                string fileName = item.FileName;

                string relFile = NantToVSTools.GetRelativeToProjectRoot(fileName, ProjectRoot);

                sourceFilesArrayList.Add(fileName);

                // Two sources that differ only by extension in the same directory, such as "a.fsi"
                // and "a.fs", share one key; the later one's extension is kept.
                sourceFilesHash[NantToVSTools.TrimExtension(relFile)] =
                    Path.GetExtension(relFile);
            }

            // Resource extensions for the same key are joined with trailing spaces. "Form1.resx"
            // plus a form "Form1.cs" in the same folder give ".resx .cs ", and
            // WriteSourceFiles_MSBuild searches this text for whole entries.
            foreach (FileItem item in _resources.FileItems)
            {
                string fileName = item.FileName;

                resourceFilesArrayList.Add(fileName);

                string relFile = NantToVSTools.GetRelativeToProjectRoot(fileName, ProjectRoot);

                string relFileNoExt = NantToVSTools.TrimExtension(relFile);

                if (resourceFilesHash.ContainsKey(relFileNoExt))
                {
                    resourceFilesHash[relFileNoExt] = resourceFilesHash[relFileNoExt] + Path.GetExtension(relFile) + " ";
                }
                else
                {
                    resourceFilesHash.Add(relFileNoExt, Path.GetExtension(relFile) + " ");
                }
            }

            // Form files are recorded in the resource hash too, so sources sharing a form's key
            // are treated as having companion files.
            foreach (FileItem item in _forms.FileItems)
            {
                string fileName = item.FileName;

                formFilesArrayList.Add(fileName);

                string relFile = NantToVSTools.GetRelativeToProjectRoot(fileName, ProjectRoot);

                string relFileNoExt = NantToVSTools.TrimExtension(relFile);

                if (resourceFilesHash.ContainsKey(relFileNoExt))
                {
                    resourceFilesHash[relFileNoExt] = resourceFilesHash[relFileNoExt] + Path.GetExtension(relFile) + " ";
                }
                else
                {
                    resourceFilesHash.Add(relFileNoExt, Path.GetExtension(relFile) + " ");
                }
            }

            // Compile items appear in the order written here: resource .cs files first, then form
            // .cs files, then the source file set.
            writer.WriteStartElement("ItemGroup");
            if (Project.Properties.Contains("package." + Project.Properties["package.name"] + ".slngeneratormode"))
            {
                writer.WriteAttributeString("Condition", string.Format(" '$(Configuration)|$(Platform)' == '{0}|{1}' ", CurrentConfig(), ConfigPlatform));
            }

            WriteResourceFiles_MSBuild(writer,
                                       resourceFilesArrayList,
                                       resourceFilesHash,
                                       sourceFilesHash);
            WriteFormFiles_MSBuild(writer,
                                   formFilesArrayList);
            WriteSourceFiles_MSBuild(writer,
                                     sourceFilesArrayList,
                                     resourceFilesHash);
            WriteExcludedFiles_MSBuild(writer);
            writer.WriteEndElement();

        }



        /// <summary>
        /// Chooses an item type from the resource's extension, adds DependentUpon for companion
        /// files, and adds a Link for files outside the project directory.
        /// </summary>
        protected void WriteResourceFiles_MSBuild(XmlTextWriter writer,
            ArrayList resourceFiles,
            Hashtable resourceHash,
            Hashtable sourceHash)
        {
            foreach (string file in resourceFiles)
            {
                string resourceDir = null;

                // find out the absolute directory name of this file
                string relFile = NantToVSTools.GetRelativeToProjectRoot(file, ProjectRoot);
                // A Link path is prepared only for resources outside the project directory that
                // lie under the resources base directory. Base "C:\src" and file
                // "C:\src\res\a.resx" give "res\a.resx".
                if (IsOutsideFsprojDirectory(relFile))
                {
                    if (_resources.BaseDirectory != null)
                    {
                        if (file.StartsWith(_resources.BaseDirectory))
                        {
                            resourceDir = file.Substring(_resources.BaseDirectory.Length + 1);
                        }
                    }
                }

                bool hasDesignerFile = false;
                // The extension match is case-sensitive, so ".RESX" falls to the default
                // EmbeddedResource case.
                switch (Path.GetExtension(file))
                {
                    case ".asax":
                    case ".asmx":
                    case ".aspx":
                    case ".css":
                        // aspx and asmx inner cs files
                        writer.WriteStartElement("Content");
                        writer.WriteAttributeString("Include", NantToVSTools.NormalizePath(file));
                        break;

                    case ".cs":
                        writer.WriteStartElement("Compile");
                        writer.WriteAttributeString("Include", NantToVSTools.NormalizePath(file));
                        // Both extensions are removed, so "Form1.Designer.cs" gives "Form1" and
                        // depends on "Form1.cs".
                        string formName = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(file));
                        // WriteFiles keyed every resource into resourceHash the same way, this
                        // file included, so a .cs resource normally receives DependentUpon.
                        if (sourceHash.Contains(NantToVSTools.TrimExtension(relFile)) || resourceHash.Contains(NantToVSTools.TrimExtension(relFile)))
                        {
                            // This is how Visual studio define relation between file foo.cs and foo.cs.resx
                            writer.WriteElementString("DependentUpon", formName + ".cs");
                        }
                        break;

                    case ".resx":
                        writer.WriteStartElement("EmbeddedResource");
                        writer.WriteAttributeString("Include", NantToVSTools.NormalizePath(file));
                        // A .resx depends on a source only when the recorded extension for its key
                        // is exactly ".cs". Because sourceHash keeps the last extension seen per
                        // key, a later ".fs" file with the same name hides it.
                        if (sourceHash.Contains(NantToVSTools.TrimExtension(relFile))
                             && (string)sourceHash[NantToVSTools.TrimExtension(relFile)] == ".cs")
                        {
                            // This is how Visual studio define relation between file foo.cs and foo.resx
                            writer.WriteElementString("DependentUpon", Path.GetFileNameWithoutExtension(file) + ".cs");
                        }
                        else
                        {
                            // Replace changes every "resx" in the path, so "Strings.resx" looks
                            // for "Strings.Designer.cs".
                            string autogenDesignerFile = file.Replace("resx", "Designer.cs");
                            if (File.Exists(autogenDesignerFile))
                            {
                                // Designer file exists, in this case we should add link for this file and namespace of Designer.cs should be the same as namespace in original cs file
                                hasDesignerFile = true;
                            }
                        }
                        break;

                    default:
                        writer.WriteStartElement("EmbeddedResource");
                        writer.WriteAttributeString("Include", NantToVSTools.NormalizePath(file));
                        break;
                }

                // With a designer file, the Link follows the namespace and class read from the
                // designer file. When that lookup returns null, no Link is written.
                if (resourceDir != null)
                {
                    if (!hasDesignerFile)
                    {
                        writer.WriteElementString("Link", NantToVSTools.GetLinkPath(resourceDir));
                    }
                    else
                    {
                        string linkPath = ConvertNamespaceToLinkPath(file.Replace("resx", "Designer.cs"));
                        if (linkPath != null)
                        {
                            writer.WriteElementString("Link", linkPath + ".resx");
                        }
                    }
                }

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Builds a link path from the last namespace line seen before the first
        /// "typeof(X).Assembly" line, minus RootNamespace, with dots turned into backslashes and
        /// the class name appended. It returns null if either part is not found.
        /// </summary>
        protected string ConvertNamespaceToLinkPath(string filename)
        {
            string ns = null;
            string classname = null;

            // Try to find next namespace and class declaration in Designer.cs
            using (StreamReader sr = File.OpenText(filename))
            {
                while (sr.Peek() > -1)
                {
                    string line = sr.ReadLine();
                    // The unescaped dots in these patterns match any character. The namespace
                    // group therefore runs through the trailing space, so "namespace
                    // Acme.Tools.Res {" captures "Acme.Tools.Res ", which is then trimmed.
                    string strNsRegex = @"namespace ((\w+.)*)";
                    string strNsRegex2 = @"Namespace ((\w+.)*)";
                    // For "typeof(Resources).Assembly", the word group backtracks one character so
                    // that the dot can take the final letter, and the captured group is
                    // "Resources".
                    string strClassRegex = @"typeof\((\w+.)\).Assembly";
                    Regex nsRegex = new Regex(strNsRegex);
                    Regex nsRegex2 = new Regex(strNsRegex2);
                    Regex classRegex = new Regex(strClassRegex);
                    // A later namespace line overwrites an earlier one. The lowercase form covers
                    // C# with its brace, and the capitalized form covers VB.
                    if (nsRegex.Match(line).Success)
                    {
                        Match match = nsRegex.Match(line);
                        ns = match.Groups[1].Value;
                        ns = ns.Replace("{", "");
                        ns = ns.Trim();

                    }
                    else if (nsRegex2.Match(line).Success)
                    {
                        Match match = nsRegex2.Match(line);
                        ns = match.Groups[1].Value;
                        ns = ns.Trim();
                    }
                    else if (classRegex.Match(line).Success)
                    {
                        Match match = classRegex.Match(line);
                        classname = match.Groups[1].Value;
                        classname = classname.Trim();
                        // Reading stops at the first class match, so namespaces declared after it
                        // are ignored.
                        break;
                    }
                }
            }
            // With namespace "Acme.Tools.Res", RootNamespace "Acme.Tools" and class "Resources",
            // ".Res" becomes " Res", then "Res", and the result is "Res\Resources".
            if ((classname != null) && (ns != null))
            {
                string relativepath = ns.Replace(RootNamespace, "");
                relativepath = relativepath.Replace(".", " ");
                relativepath = relativepath.Trim().Replace(" ", "\\");
                return relativepath + "\\" + classname;
            }
            else
            {
                return null;
            }
        }



        /// <summary>
        /// .cs forms become Compile items and anything else becomes Content, each marked with
        /// SubType Form and written in file set order.
        /// </summary>
        protected void WriteFormFiles_MSBuild(XmlTextWriter writer, ArrayList formFiles)
        {
            foreach (string file in formFiles)
            {
                if (Path.GetExtension(file) == ".cs")
                {
                    writer.WriteStartElement("Compile");
                }
                else
                {
                    writer.WriteStartElement("Content");
                }
                writer.WriteAttributeString("Include", NantToVSTools.NormalizePath(file));
                writer.WriteElementString("SubType", "Form");
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Excluded files are written as plain Content items with no further metadata.
        /// </summary>
        protected void WriteExcludedFiles_MSBuild(XmlTextWriter writer)
        {
            foreach (FileItem item in _excludedfiles.FileItems)
            {
                string file = item.FileName;
                writer.WriteStartElement("Content");
                writer.WriteAttributeString("Include", NantToVSTools.NormalizePath(file));
                writer.WriteEndElement();
            }
        }



        /// <summary>
        /// Writes each source as a Compile item and picks its SubType and DependentUpon from
        /// companion resources, designer naming, and a Link for files outside the project
        /// directory.
        /// </summary>
        protected void WriteSourceFiles_MSBuild(XmlTextWriter writer,
            ArrayList sourceFiles,
            Hashtable resourceHash)
        {
            foreach (string file in sourceFiles)
            {
                writer.WriteStartElement("Compile");
                writer.WriteAttributeString("Include", NantToVSTools.NormalizePath(file));

                // name drops only the last extension, so "Default.aspx.cs" gives "Default.aspx".
                // Its own extension then selects the ASP.NET SubType, and DependentUpon points at
                // "Default.aspx".
                string name = Path.GetFileNameWithoutExtension(file);
                string relFile = NantToVSTools.GetRelativeToProjectRoot(file, ProjectRoot);

                bool hasDesignerFile = false;
                if (resourceHash.Contains(NantToVSTools.TrimExtension(relFile)))
                {
                    if (Path.GetExtension(name) == ".asax")
                    {
                        writer.WriteElementString("SubType", "Code");
                        writer.WriteElementString("DependentUpon", name);
                    }
                    else if (Path.GetExtension(name) == ".asmx")
                    {
                        writer.WriteElementString("SubType", "Component");
                        writer.WriteElementString("DependentUpon", name);
                    }
                    else if (Path.GetExtension(name) == ".aspx")
                    {
                        writer.WriteElementString("SubType", "ASPXCodeBehind");
                        writer.WriteElementString("DependentUpon", name);
                    }
                    else if (((string)resourceHash[NantToVSTools.TrimExtension(relFile)]).Contains(".resx "))
                    {
                        // Matching ".resx " with its trailing space finds the whole ".resx" entry,
                        // not a longer extension that begins the same way.
                        writer.WriteElementString("SubType", "Designer");
                    }
                    else
                    {
                        writer.WriteElementString("SubType", "Code");
                    }
                }
                else
                {
                    writer.WriteElementString("SubType", "Code");
                }

                // For "Form1.Designer.cs", name is "Form1.Designer", the cut at ".designer" gives
                // "Form1", and the form file is "Form1.cs". The match ignores case, so
                // ".designer.cs" also qualifies.
                if (file.ToLower().EndsWith(".designer.cs"))
                {
                    int designer = name.ToLower().LastIndexOf(".designer");
                    string formName = name.Substring(0, designer) + ".cs";

                    string csName = file.Substring(0, file.ToLower().LastIndexOf(".designer")) + ".cs";
                    // sourceFiles.Contains compares exact strings, so the form file must appear
                    // with identical path text and case.
                    if (sourceFiles.Contains(csName))
                    {
                        // This is how Visual studio define relation between file foo.cs and foo.designer.cs
                        writer.WriteElementString("DependentUpon", formName);
                    }
                    else if (File.Exists(file.Substring(0, file.ToLower().LastIndexOf(".designer")) + ".resx"))
                    {
                        // Without a matching form source, an existing "Form1.resx" on disk becomes
                        // the parent, and the designer file's link is later derived from its
                        // namespace.
                        writer.WriteElementString("DependentUpon", name.Substring(0, designer) + ".resx");
                        hasDesignerFile = true;
                    }
                }

                // For outside files, a designer-linked file uses the namespace path plus
                // ".Designer.cs", a file under the sources base directory uses the path after that
                // base, and any other file uses its relative path.
                if (IsOutsideFsprojDirectory(relFile))
                {
                    if (hasDesignerFile)
                    {
                        string linkPath = ConvertNamespaceToLinkPath(file);
                        if (linkPath != null)
                        {
                            writer.WriteElementString("Link", linkPath + ".Designer.cs");
                        }
                    }
                    else if (_sources.BaseDirectory != null && file.StartsWith(_sources.BaseDirectory))
                    {
                        // find out the absolute directory name of this file
                        string sourceDir = file.Substring(_sources.BaseDirectory.Length + 1);
                        writer.WriteElementString("Link", NantToVSTools.GetLinkPath(sourceDir));
                    }
                    else
                    {
                        writer.WriteElementString("Link", NantToVSTools.GetLinkPath(relFile));
                    }
                }
                writer.WriteEndElement();
            }
        }


        /// <summary>
        /// Writes "&lt;project&gt;.user" only when a debugging or start option is set. ExecuteTask
        /// calls it only after it has rewritten the project file, so option changes alone do not
        /// refresh it.
        /// </summary>
        protected void WriteUserFile(string fsprojPath)
        {
            try
            {
                if (WorkingDirectory != string.Empty || RemoteMachine != string.Empty ||
                        CommandProgram != string.Empty || CommandArgs != string.Empty || EnableUnmanagedDebugging)
                {
                    string fileName = fsprojPath + ".user";

                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    settings.IndentChars = new string(' ', 2);
                    settings.NewLineOnAttributes = true;
                    settings.CloseOutput = true;

                    XmlWriter writer = XmlWriter.Create(fileName, settings);

                    if (writer == null)
                    {
                        Console.WriteLine("Warning: Cannot create '" + fileName + "' for "+ fsprojPath+ "!\n"+
                                          "You might have to set working directory or remote machine manually in Visual Studio IDE!");
                        return;
                    }

                    writer.WriteStartDocument();

                    writer.WriteStartElement("Project", "http://schemas.microsoft.com/developer/msbuild/2003");

                    // ToolsVersion is written only for 9.0 and 10.0, which matches the project
                    // file itself.
                    if (Version == "9.0")
                    {
                        writer.WriteAttributeString("ToolsVersion", "3.5");
                    }
                    else if (Version == "10.0")
                    {
                        writer.WriteAttributeString("ToolsVersion", "4.0");
                    }

                    // With ConfigName "debug release" and platform x64, the condition reads "
                    // '$(Configuration)|$(Platform)' == 'debug|x64' Or
                    // '$(Configuration)|$(Platform)' == 'release|x64' ".
                    writer.WriteStartElement("PropertyGroup");
                    // ConfigName may hold several names separated by spaces; the condition matches
                    // each of the configurations written in the project file.
                    writer.WriteAttributeString("Condition", " '$(Configuration)|$(Platform)' == '" + string.Join("|" + ConfigPlatform + "' Or '$(Configuration)|$(Platform)' == '", ConfigName.Split(' ')) + "|" + ConfigPlatform + "' ");

                    if (EnableUnmanagedDebugging)
                    {
                        writer.WriteElementString("EnableUnmanagedDebugging", EnableUnmanagedDebugging.ToString().ToLower());
                    }

                    if (WorkingDirectory != string.Empty)
                        writer.WriteElementString("StartWorkingDirectory", WorkingDirectory);

                    if (RemoteMachine != string.Empty)
                    {
                        writer.WriteElementString("RemoteDebugEnabled", "true");
                        writer.WriteElementString("RemoteDebugMachine", RemoteMachine);
                    }

                    if (CommandArgs != string.Empty)
                    {
                        writer.WriteElementString("StartArguments", CommandArgs);
                    }

                    // A start program switches the start action to Program. Otherwise the project
                    // itself is started.
                    if (CommandProgram != string.Empty)
                    {
                        writer.WriteElementString("StartAction", "Program");
                        writer.WriteElementString("StartProgram", CommandProgram);
                    }
                    else
                    {
                        writer.WriteElementString("StartAction", "Project");
                    }

                    writer.WriteEndElement();
                    writer.WriteEndElement();

                    writer.WriteEndDocument();
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure while writing, including I/O errors, is rethrown as a BuildException
                // that carries the full exception text and the project path.
                throw new BuildException("Failed generating user file for '" + fsprojPath + "'!\n" + ex.ToString());
            }
        }


        /// <summary>
        /// True for paths leaving the project directory or still rooted after relativizing.
        /// "..\src\a.fs" and "C:\x\a.fs" are outside, while "src\a.fs" is inside.
        /// </summary>
        private static bool IsOutsideFsprojDirectory(string relFile)
        {
            return relFile.StartsWith("..") || Path.IsPathRooted(relFile);
        }

        /// <summary>
        /// We start from here
        /// </summary>
        protected override void ExecuteTask()
        {
            // Creates the project directory first, because both the project file and any response
            // file are written into it.
            Directory.CreateDirectory(ProjectRoot);

            string fsprojPath = ProjectRoot + Path.DirectorySeparatorChar + ProjectName + ".fsproj";

            // A configuration name containing "vc-tool-" gets its own file, so "Foo.fsproj"
            // becomes "Foo-tools.fsproj".
            if (ConfigName.IndexOf(@"vc-tool-") != -1)
            {
                string ext = Path.GetExtension(fsprojPath);
                string filenameWithoutExt = Path.GetFileNameWithoutExtension(fsprojPath);
                string dir = Path.GetDirectoryName(fsprojPath);
                fsprojPath = Path.Combine(dir, filenameWithoutExt + @"-tools" + ext);
            }

            Log.WriteLine("{0}Making '{1}.fsproj'", LogPrefix, ProjectName);

            StringWriterUTF8 stringWriter = new StringWriterUTF8();
            XmlTextWriter writer = new XmlTextWriter(stringWriter);
            writer.Formatting = Formatting.Indented;

            // Visual Studio 7.1 is rejected before anything is written.
            if (Version == "7.1")
            {
                throw new SystemException("Cannot use VS 7.1 with FSharp compiles");
            }


            writer.IndentChar = ' ';
            writer.Indentation = 2;

            // This hash will contain all files with excluded flag.
            Hashtable allFilesHash = CollectionsUtil.CreateCaseInsensitiveHashtable();


            // Record source files in hash table.
            AddFileSetToHashtable(allFilesHash, _sources, false);

            // Find all root directories for prefix calculations
            if (allFilesHash.Count > 0)
            {
                // Only source files feed the common-root calculation, and only when there is at
                // least one. The result is used later by the source-control settings.
                _commonRootsHash = NantToVSTools.CalculateCommonRoots(allFilesHash.Keys);
            }

            writer.WriteStartDocument();

            // The whole project is built in memory so it can be compared with the existing file
            // before anything touches the disk.
            WriteProject_MSBuild(writer, fsprojPath);

            writer.WriteEndDocument();
            writer.Close();
            string outputString = stringWriter.ToString();

            bool write = true;

            // Don't overwrite the file on disk if it is identical.
            // This speeds up the compile and link at build time, it
            // doesn't retrigger the checking of every file in this
            // project.

            if (File.Exists(fsprojPath))
            {
                // StreamReader drops the UTF-8 byte order mark that the writer below adds, so an
                // unchanged project compares equal to the generated text.
                StreamReader sr = new StreamReader(fsprojPath);
                string contents = sr.ReadToEnd();
                write = contents != outputString;

                sr.Close();
            }

            if (write)
            {
                StreamWriter file = new StreamWriter(fsprojPath, false, Encoding.UTF8);
                file.Write(outputString);
                file.Close();

                // The .user file is only regenerated together with a changed project file.
                WriteUserFile(fsprojPath);
            }
        }

        /// <summary>
        /// The order of calls fixes the element order in the project: settings, then references,
        /// then files.
        /// </summary>
        private void WriteProject_MSBuild(XmlTextWriter writer, string fsprojPath)
        {
            writer.WriteStartElement("Project");
            writer.WriteAttributeString("DefaultTargets", "Build");
            // ToolsVersion is written for 9.0 and 10.0 only. Other versions get no ToolsVersion
            // attribute.
            if (Version == "9.0")
            {
                writer.WriteAttributeString("ToolsVersion", "3.5");
            }
            if (Version == "10.0")
            {
                writer.WriteAttributeString("ToolsVersion", "4.0");
            }
            writer.WriteAttributeString("xmlns", "http://schemas.microsoft.com/developer/msbuild/2003");

            WriteSettings_MSBuild(writer, fsprojPath);

            WriteReferences(writer);

            WriteFiles(writer);
        }

        #endregion
    }
}
