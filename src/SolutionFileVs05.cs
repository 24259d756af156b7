/*
 * Loads the text of a Visual Studio solution (.sln) file into the static tables shared through
 * ASolutionFile, and writes one merged solution file back out from those tables. ParseSolutionFile
 * reads the file, checks its format version and strips # lines, then runs the parse delegate
 * chain. Each parser finds its section with a regular expression, records the entries and deletes
 * that text, so that only an expected Global shell should be left. Because the tables are static,
 * parsing several solution files in turn merges them, and conflicting duplicates raise
 * BuildException. WriteSolutionFile then sorts the collected keys into instance fields and runs
 * the write delegate chain, which emits the project blocks, copies the unit-test files and writes
 * the Global sections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NAnt.Core.Logging;
using System.Text.RegularExpressions;
using NAnt.Core;

namespace DRASANEX.nantToVSTools
{
    /// <summary>
    /// Keeps the path and format version of the solution being parsed, plus the sorted key lists
    /// and build-tool settings that are needed only when writing.
    /// </summary>
    public class SolutionFileVs05 : ASolutionFile
    {
        /// <summary>
        /// Write chain set up by RegisterMemberFuncs. Each WriteSolutionFile call invokes it once,
        /// and the delegates run in the order they were added.
        /// </summary>
        private ASolutionFile.WritingFuncs write;
        /// <summary>
        /// Parse chain. Each delegate gets the remaining file text by ref and returns it with its
        /// own section removed, so later delegates only see what earlier ones left.
        /// </summary>
        private ASolutionFile.ParsingFuncs parse;

        /// <summary>
        /// Stored beside every newly seen ActiveCfg key. When a later solution maps the same key
        /// differently, the stored and current values ("2" or "1.x") pick the error message.
        /// </summary>
        private string rwcfgVersion = "";
        /// <summary>
        /// Appears on the "# Visual Studio" header line and in the unsupported-section error. The
        /// constructor replaces it only for formats 10.00, 11.00 and 12.00; any other version
        /// string keeps "2005".
        /// </summary>
        private string vsVersionName = "2005";
        /// <summary>
        /// The ExtensibilityGlobals section is written only when this field and vsToMakeProfile are
        /// both non-null.
        /// </summary>
        private string vsToMakeFile;
        private string vsToMakeProfile;

        /// <summary>
        /// Filled by WriteSolutionFile before the write chain runs. WriteSolutionConfigList and
        /// WriteProjectConfigList iterate it, so calling them earlier would emit no configuration
        /// lines.
        /// </summary>
        private ArrayList sortedSlnConfigListKeys = new ArrayList();
        /// <summary>
        /// The projConfigList keys ("{guid}.config"), sorted by ASolutionFile.SortCollection so
        /// that projects come out grouped and in a stable order.
        /// </summary>
        private ArrayList sortedProjConfigListKeys = new ArrayList();
        /// <summary>
        /// Project and solution-folder GUIDs in the order their Project blocks are written.
        /// SortSlnProjList builds it, and a named startup project is then moved to the front.
        /// </summary>
        private ArrayList sortedSlnProjListKeys = new ArrayList();

        // for XGE Support
        private int xgeNumJobs = 32;
        /// <summary>
        /// The constructor overwrites these defaults and xgeArguments. They are read only when the
        /// ExtensibilityGlobals section is written.
        /// </summary>
        private int xgeMaxCpus = 40;

        private string xgeArguments = "";
        
        /// <summary>
        /// Registers the delegate chains here, so parse and write are both ready before either
        /// public entry point is called.
        /// </summary>
        public SolutionFileVs05(string version, string solutionPath, string rwconfigVersion, string vstomakefile, string vstomakeprofile,
            // XGE options
            int numjobs, int maxCpus, string xgeArgs)
            : base()
        {
            slnVersion = version;
            slnPath = solutionPath;
            rwcfgVersion = rwconfigVersion;
            RegisterMemberFuncs();

            // For example, "10.00" gives "2008". "9.00" or any string not listed keeps the "2005"
            // field default.
            if (slnVersion == "10.00")
                vsVersionName = "2008";
            else if (slnVersion == "11.00")
                vsVersionName = "2010";
            else if (slnVersion == "12.00")
                vsVersionName = "2011";

            vsToMakeFile = vstomakefile;
            vsToMakeProfile = vstomakeprofile;

            // for XGE support 
            xgeNumJobs = numjobs;
            xgeMaxCpus = maxCpus;
            xgeArguments = xgeArgs;
        }
        public override void RegisterMemberFuncs()
        {
            // order of ParsingFuncs is significant because Nested-projects depend 
            // on project sections. Unittest section needs to be parsed after 
            // project sections.
            parse = new ParsingFuncs(ParseSolutionItems);
            // ParseSolutionItems has to run before this one. The project pattern accepts any type
            // GUID, and removing the folder entries first keeps them out of slnProjList.
            parse += new ParsingFuncs(ParseProjectSections);
            parse += new ParsingFuncs(ParseSourceCodeControSection);
            parse += new ParsingFuncs(ParseSolutionConfigSection);
            // Needs ParseProjectSections first, because it looks up and casts slnProjList entries
            // by GUID whenever a Build.0 line exists.
            parse += new ParsingFuncs(ParseProjectConfigSection);
            parse += new ParsingFuncs(ParseNestedFolders);
            parse += new ParsingFuncs(ParseUnitTestSection);
            // Project blocks must come before the Global block. WriteUnitTestSection writes
            // nothing to the stream and only copies test files next to the output.
            write = new WritingFuncs(WriteProjectSection);
            write += new WritingFuncs(WriteUnitTestSection);
            write += new WritingFuncs(WriteGlobalSection);
        }
        /// <summary>
        /// Writes nothing when no settings were collected. Otherwise each setting gets an index
        /// counting up from 0 in the table's enumeration order, and SccNumberOfProjects equals the
        /// total.
        /// </summary>
        private void WriteSourceCodeControlList(StreamWriter sw)
        {
            if (ASolutionFile.srcCodeControlList.Count > 0)
            {
                sw.WriteLine("\tGlobalSection(SourceCodeControl) = preSolution");
                sw.WriteLine("\t\tSccNumberOfProjects = {0}", ASolutionFile.srcCodeControlList.Count.ToString());
                int ct = 0;
                foreach (SccSettingSection settings in ASolutionFile.srcCodeControlList.Values)
                {
                    settings.WriteSccSettingSection(sw, ct.ToString(), slnVersion);
                    ++ct;
                }
                sw.WriteLine("\tEndGlobalSection");
            }
        }
        /// <summary>
        /// Each solution configuration maps to itself, e.g. "Debug|Win32 = Debug|Win32". The
        /// section header and footer are written even when the list is empty.
        /// </summary>
        private void WriteSolutionConfigList(StreamWriter sw)
        {
            sw.WriteLine("\tGlobalSection(SolutionConfigurationPlatforms) = preSolution");
            foreach (string key in this.sortedSlnConfigListKeys)
            {
                sw.WriteLine("\t\t{0} = {0}", key);
            }
            sw.WriteLine("\tEndGlobalSection");
        }
        /// <summary>
        /// Writes the lines exactly as ParseNestedFolders normalized them ("{a} = {b}"), and writes
        /// nothing at all when there are none.
        /// </summary>
        private void WriteNestedProjects(StreamWriter sw)
        {
            if (ASolutionFile.nestedProjects.Count > 0)
            {
                sw.WriteLine("\tGlobalSection(NestedProjects) = preSolution");
                foreach (string nestedProject in ASolutionFile.nestedProjects.Keys)
                {
                    sw.WriteLine("\t\t{0}", nestedProject);
                }
                sw.WriteLine("\tEndGlobalSection");
            }
        }
        /// <summary>
        /// Writes one ActiveCfg line per project and solution configuration, plus Build.0 and
        /// Deploy.0 where they apply. First it completes the project's buildable configurations by
        /// inheriting them from the projects that depend on it, so a dependency gets built in every
        /// solution configuration in which its dependents are built.
        /// </summary>
        private void WriteProjectConfigList(StreamWriter sw)
        {
            sw.WriteLine("\tGlobalSection(ProjectConfigurationPlatforms) = postSolution");
            // Once a project is handled, its "{guid}.config" key for every solution configuration
            // is added here. Later projConfigList keys for the same project are then skipped, so
            // each project's block is written once.
            Hashtable writtenConfig = new Hashtable();
            foreach (string key in this.sortedProjConfigListKeys)
            {
                if (!writtenConfig.Contains(key))
                {
                    // A key must be "{GUID}.config" with no dot after the closing brace, e.g.
                    // "{1234}.Debug|Win32" gives group 1 = "1234". Anything else aborts the write.
                    Match match = Regex.Match(key, @"^{([^\n=]*)}\.([^\.]*)$");
                    string projGuid = "";
                    if (match.Success)
                    {
                        projGuid = match.Groups[1].ToString();
                    }
                    else
                    {
                        string errString = string.Format("ERROR: malformed ActiveCfg line {0}!", key);
                        throw new NAnt.Core.BuildException(errString);
                    }
                    string projectParents = "";
                    // The GUID must have been recorded by ParseProjectSections, or the cast will
                    // fail.
                    ProjectSection projSection = (ProjectSection)ASolutionFile.slnProjList[projGuid];
                    // If GatherAllBuildableConfigs already completed this project while handling
                    // another one, the inheritance step below is skipped.
                    if (!projSection.buildableConfigsCompleted)
                    {
                        // make sure all build configs for all parent projects are collected first
                        foreach (ProjectSection tmpSection in ASolutionFile.slnProjList.Values)
                        {
                            // A parent is a project that lists projGuid among its dependencies. If
                            // App depends on Lib, App is a parent of Lib.
                            if (tmpSection.projDepList.Contains(projGuid))
                            {
                                projectParents = projectParents + " " + tmpSection.projGuid;
                            }
                        }

                        // Entries inherited under a self-mapping are recorded here as " |config|",
                        // so they can be told apart from configurations the project builds itself.
                        projSection.missedParentActiveBuildableConfigs = "";

                        foreach (string parentGuid in NantToVSTools.TrimAndSplit(projectParents))
                        {
                            if (parentGuid.Trim() != string.Empty)
                            {
                                ProjectSection tmpSection = (ProjectSection)ASolutionFile.slnProjList[parentGuid];
                                // Parents are completed first, recursing up the dependency chain.
                                // The section is read again afterwards because
                                // GatherAllBuildableConfigs stores its updated copy back into the
                                // table.
                                if (!tmpSection.buildableConfigsCompleted)
                                {
                                    GatherAllBuildableConfigs(tmpSection);
                                    tmpSection = (ProjectSection)ASolutionFile.slnProjList[parentGuid];
                                }

                                foreach (string slnConfigKey in tmpSection.activeBuildableConfigs.Keys)
                                {
                                    if (!projSection.activeBuildableConfigs.Contains(slnConfigKey))
                                    {
                                        // If this project has an ActiveCfg for the configuration
                                        // but no Build.0, the parent's mapping is not inherited.
                                        if (!ASolutionFile.projConfigListNoBuild.Contains("{" + projGuid + "}." + slnConfigKey))
                                        {
                                            string projConfigValue = (string)((ProjectSection)ASolutionFile.slnProjList[parentGuid]).activeBuildableConfigs[slnConfigKey];
                                            // The parent maps the solution configuration to the
                                            // same name, e.g. "Debug|Win32" to "Debug|Win32". The
                                            // child inherits it only if it has its own ActiveCfg
                                            // entry for that key, and the entry is marked.
                                            if (slnConfigKey == projConfigValue)
                                            {
                                                if (ASolutionFile.projConfigList.Contains("{" + projGuid + "}." + slnConfigKey))
                                                {
                                                    projSection.missedParentActiveBuildableConfigs = projSection.missedParentActiveBuildableConfigs + " |" + slnConfigKey + "|";
                                                    projSection.activeBuildableConfigs.Add(slnConfigKey, projConfigValue);
                                                }
                                            }
                                            else
                                            {
                                                // The parent maps to a different configuration name,
                                                // so the child takes that mapping unmarked, whether
                                                // or not it has an entry of its own.
                                                projSection.activeBuildableConfigs.Add(slnConfigKey, projConfigValue);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Only marked (inherited) entries are checked. Two parents
                                        // that map the same solution configuration to different
                                        // values abort the write.
                                        if (projSection.missedParentActiveBuildableConfigs.IndexOf("|" + slnConfigKey + "|") != -1)
                                        {
                                            string value1 = (string)projSection.activeBuildableConfigs[slnConfigKey];
                                            string value2 = (string)((ProjectSection)ASolutionFile.slnProjList[parentGuid]).activeBuildableConfigs[slnConfigKey];
                                            if (value1 != value2)
                                            {
                                                string errString = string.Format(@"Error: Project {0} has more than one parent projects that have different config mappings. Parent: {1}. {2}={3}; {2}={4}", projGuid, parentGuid, slnConfigKey, value1, value2);
                                                throw new NAnt.Core.BuildException(errString);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Three cases per solution configuration: not buildable (ActiveCfg to the
                    // solution name), inherited self-mapping (ActiveCfg only), or buildable
                    // (ActiveCfg, Build.0 and Deploy.0 if deployable).
                    foreach (string slnConfigKey in this.sortedSlnConfigListKeys)
                    {
                        if (!projSection.activeBuildableConfigs.Contains(slnConfigKey))
                        {
                            // The project is not built in this configuration, so it points at the
                            // solution configuration's own name and gets no Build.0 line.
                            sw.WriteLine("\t\t{0}.ActiveCfg = {1}", "{" + projGuid + "}." + slnConfigKey, slnConfigKey);
                        }
                        else if (projSection.missedParentActiveBuildableConfigs.IndexOf("|" + slnConfigKey + "|") != -1)
                        {
                            // A marked self-mapping inherited from a parent gets its ActiveCfg
                            // line but no Build.0.
                            sw.WriteLine("\t\t{0}.ActiveCfg = {1}", "{" + projGuid + "}." + slnConfigKey, projSection.activeBuildableConfigs[slnConfigKey]);
                        }
                        else
                        {
                            // The project builds here. Deploy.0 follows only if
                            // ParseProjectConfigSection saw a Deploy.0 line for this key.
                            string thisKey = "{" + projGuid + "}." + slnConfigKey;
                            sw.WriteLine("\t\t{0}.ActiveCfg = {1}", thisKey, projSection.activeBuildableConfigs[slnConfigKey]);
                            sw.WriteLine("\t\t{0}.Build.0 = {1}", thisKey, projSection.activeBuildableConfigs[slnConfigKey]);
                            if (ASolutionFile.projConfigListDeployable.Contains(thisKey))
                            {
                                sw.WriteLine("\t\t{0}.Deploy.0 = {1}", thisKey, projSection.activeBuildableConfigs[slnConfigKey]);
                            }
                        }

                        // add extra mappings for the platforms of the other solution configurations
                        int barIndex = slnConfigKey.LastIndexOf('|');
                        // The configuration part of this key is paired with every platform in the
                        // solution list. For example, "Debug|Win32" with "Release|x64" gives
                        // "Debug|x64", which is written as a self-mapped ActiveCfg only if the
                        // solution list lacks it.
                        if (barIndex > -1)
                        {
                            string newKeyPrefix = slnConfigKey.Substring(0, barIndex);

                            // add the additional items
                            foreach (string section in this.sortedSlnConfigListKeys)
                            {
                                int barIndex2 = section.LastIndexOf('|');
                                if (barIndex2 > -1)
                                {
                                    string newSlnConfigKey = newKeyPrefix + section.Substring(barIndex2);

                                    if (!this.sortedSlnConfigListKeys.Contains(newSlnConfigKey))
                                    {
                                        // The AnyCPU spelling is changed only after the Contains
                                        // check, so the check uses the unmodified key.
                                        newSlnConfigKey = newSlnConfigKey.Replace("AnyCPU", "Any CPU");
                                        sw.WriteLine("\t\t{0}.{1}.ActiveCfg = {2}", "{" + projGuid + "}", newSlnConfigKey, newSlnConfigKey);
                                    }
                                }
                            }
                        }

                        // Marks this project and configuration key as written, so the outer loop
                        // skips it when it comes up in sortedProjConfigListKeys.
                        writtenConfig.Add("{" + projGuid + "}." + slnConfigKey, "");
                    }
                    // Setting this flag and storing the section back lets later lookups of this
                    // project, from children or from GatherAllBuildableConfigs, reuse the
                    // completed configurations.
                    projSection.buildableConfigsCompleted = true;
                    ASolutionFile.slnProjList[projGuid] = projSection;
                }
            }
            sw.WriteLine("\tEndGlobalSection");
        }

        /// <summary>
        /// Completes one project's activeBuildableConfigs by inheriting from every project that
        /// depends on it, recursing into parents that are not yet complete. It applies the same
        /// NoBuild, self-mapping and conflict rules as WriteProjectConfigList, but writes no
        /// output.
        /// </summary>
        private void GatherAllBuildableConfigs(ProjectSection projSection)
        {
            string projectParents = "";
            foreach (ProjectSection tmpSection in ASolutionFile.slnProjList.Values)
            {
                if (tmpSection.projDepList.Contains(projSection.projGuid))
                {
                    projectParents = projectParents + " " + tmpSection.projGuid;
                }
            }
            projSection.missedParentActiveBuildableConfigs = "";
            // A project that no other project depends on inherits nothing. It is still marked
            // complete below.
            if (projectParents != "")
            {
                foreach (string parentGuid in NantToVSTools.TrimAndSplit(projectParents))
                {
                    if (parentGuid.Trim() != string.Empty)
                    {
                        ProjectSection tmpSection = (ProjectSection)ASolutionFile.slnProjList[parentGuid];
                        if (!tmpSection.buildableConfigsCompleted)
                        {
                            GatherAllBuildableConfigs(tmpSection);
                            tmpSection = (ProjectSection)ASolutionFile.slnProjList[parentGuid];
                        }

                        foreach (string slnConfigKey in tmpSection.activeBuildableConfigs.Keys)
                        {

                            if (!projSection.activeBuildableConfigs.Contains(slnConfigKey))
                            {
                                if (!ASolutionFile.projConfigListNoBuild.Contains("{" + projSection.projGuid + "}." + slnConfigKey))
                                {
                                    string projConfigValue = (string)((ProjectSection)ASolutionFile.slnProjList[parentGuid]).activeBuildableConfigs[slnConfigKey];
                                    if (slnConfigKey == projConfigValue)
                                    {
                                        if (ASolutionFile.projConfigList.Contains("{" + projSection.projGuid + "}." + slnConfigKey))
                                        {
                                            projSection.missedParentActiveBuildableConfigs = projSection.missedParentActiveBuildableConfigs + " |" + slnConfigKey + "|";
                                            projSection.activeBuildableConfigs.Add(slnConfigKey, projConfigValue);
                                        }
                                    }
                                    else
                                    {
                                        projSection.activeBuildableConfigs.Add(slnConfigKey, projConfigValue);
                                    }
                                }
                            }
                            else
                            {
                                if (projSection.missedParentActiveBuildableConfigs.IndexOf("|" + slnConfigKey + "|") != -1)
                                {
                                    string value1 = (string)projSection.activeBuildableConfigs[slnConfigKey];
                                    string value2 = (string)((ProjectSection)ASolutionFile.slnProjList[parentGuid]).activeBuildableConfigs[slnConfigKey];
                                    if (value1 != value2)
                                    {
                                        string errString = string.Format(@"Error: Project {0} has more than one parent projects that have different config mappings. Parent: {1}. {2}={3}; {2}={4}", projSection.projGuid, parentGuid, slnConfigKey, value1, value2);
                                        throw new NAnt.Core.BuildException(errString);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The updated section is stored under its GUID so that callers reading it again from
            // slnProjList see the completed state.
            projSection.buildableConfigsCompleted = true;
            ASolutionFile.slnProjList[projSection.projGuid] = projSection;
        }
        /// <summary>
        /// Keys found in neither table are skipped without output. Solution folders also receive
        /// finalSolutionFilePath when they write themselves.
        /// </summary>
        private void WriteProjectSection(StreamWriter sw)
        {
            foreach (string key in this.sortedSlnProjListKeys)
            {
                if (ASolutionFile.slnProjList.Contains(key))
                {
                    ProjectSection projSection = (ProjectSection)ASolutionFile.slnProjList[key];
                    projSection.WriteProject(sw);
                }
                else if (ASolutionFile.solutionFolderItems.Contains(key))
                {
                    SolutionFolderItem solutionFolder = (SolutionFolderItem)ASolutionFile.solutionFolderItems[key];
                    solutionFolder.WriteProject(sw, finalSolutionFilePath);
                }
            }
        }

        /// <summary>
        /// Copies a test file into destPath and overwrites any existing copy. A .vsmdi file is
        /// renamed after the solution, e.g. slnName "Game.sln" gives "Game.vsmdi", which matches
        /// the CategoryFile that WriteTestCaseManagementSettings writes.
        /// </summary>
        public void CopyTestFiles(string file, string destPath, string slnName)
        {
            if (File.Exists(file))
            {
                string fileExtension = Path.GetExtension(file);
                string fileName = Path.GetFileName(file);
                if (!string.IsNullOrEmpty(fileExtension) 
                        && fileExtension.Equals(".vsmdi"))
                {
                    fileName = Path.ChangeExtension(slnName, "vsmdi");
                }

                string destFile = Path.Combine(destPath, fileName);
                File.Copy(file, destFile, true);
            }
            else
            {
                // A missing file only logs a warning, so writing continues.
                Log.WriteLine("WARNING: Unit test configuration file {0} is missing", file);
            }
        }
        /// <summary>
        /// For each unit-test file recorded by ParseUnitTestSection, copies the file and the
        /// LocalTestRun.testrunconfig from its directory into the output solution's directory.
        /// </summary>
        private void WriteUnitTestSection(StreamWriter sw)
        {
            string destPath = Path.GetDirectoryName(finalSolutionFilePath);
            string solutionName = Path.GetFileName(finalSolutionFilePath);

            foreach (string file in ASolutionFile.unitTestSectionList.Values)
            {
                CopyTestFiles(file, destPath, solutionName);

                // The run config is looked for next to the category file, not next to the output
                // solution.
                string fileLocalRunConfig = Path.Combine(Path.GetDirectoryName(file), "LocalTestRun.testrunconfig");
                CopyTestFiles(fileLocalRunConfig, destPath, solutionName);
            }
        }
        /// <summary>
        /// Writes the section whenever test files were recorded. CategoryFile names the renamed
        /// .vsmdi copy, not the source path; with no .vsmdi key the section is written empty.
        /// </summary>
        private void WriteTestCaseManagementSettings(StreamWriter sw)
        {
            if (ASolutionFile.unitTestSectionList.Count > 0)
            {
                // get the solution name we will copy to
                string solutionName = Path.GetFileName(finalSolutionFilePath);

                // write the new test case management settings
                sw.WriteLine("\tGlobalSection(TestCaseManagementSettings) = postSolution");

                // update the testcase management settings category file we will copy
                foreach (string file in ASolutionFile.unitTestSectionList.Keys)
                {
                    string fileExtension = Path.GetExtension(file);
                    string fileName = file;
                    if (!string.IsNullOrEmpty(fileExtension) 
                            && fileExtension.Equals(".vsmdi"))
                    {
                        fileName = Path.ChangeExtension(solutionName, "vsmdi");
                        sw.WriteLine("\t\tCategoryFile = " + fileName);
                        // Only the first .vsmdi key found in the table is used as the category
                        // file.
                        break;
                    }
                }
                sw.WriteLine("\tEndGlobalSection");
            }
        }
        /// <summary>
        /// Writes the Global block in a fixed order. ParseSolutionFile accepts SolutionProperties
        /// with HideSolutionNode = FALSE when it reads a file back.
        /// </summary>
        private void WriteGlobalSection(StreamWriter sw)
        {
            sw.WriteLine("Global");

            WriteTestCaseManagementSettings(sw);
            WriteSourceCodeControlList(sw);
            WriteSolutionConfigList(sw);
            WriteProjectConfigList(sw);

            WriteNestedProjects(sw);
            sw.WriteLine("\tGlobalSection(SolutionProperties) = preSolution");
            sw.WriteLine("\t\tHideSolutionNode = FALSE");
            sw.WriteLine("\tEndGlobalSection");

            // The XGE settings and the vstomake values are written only when both vstomake strings
            // were supplied.
            if (vsToMakeFile != null && vsToMakeProfile != null)
            {
                sw.WriteLine("\tGlobalSection(ExtensibilityGlobals) = postSolution");
                sw.WriteLine("\t\targuments = {0}", xgeArguments);
                sw.WriteLine("\t\tmaxcpus = {0}", xgeMaxCpus);
                sw.WriteLine("\t\tjobs = {0}", xgeNumJobs);
                sw.WriteLine("\t\tprofile = {0}", vsToMakeProfile);
                sw.WriteLine("\t\tvstomakefile = {0}", vsToMakeFile);
                // Records the command line and working directory of the current process at write
                // time.
                sw.WriteLine("\t\tnant-command-line = {0}", Environment.CommandLine);
                sw.WriteLine("\t\tnant-current-directory = {0}", Environment.CurrentDirectory);
                sw.WriteLine("\tEndGlobalSection");
            }

            sw.WriteLine("EndGlobal");
        }

        /// <summary>
        /// Builds the folder path prefix for a GUID by following the first entry of its
        /// parentProjects list over and over, putting each step's solution-folder name in front.
        /// </summary>
        private static string GetFolderName(string projKey)
        {
            string folderName = "";
            while (ASolutionFile.parentProjects.ContainsKey(projKey))
            {
                List<string> parents = (List<string>)ASolutionFile.parentProjects[projKey];
                string parentKey = parents[0];
                string value = "";
                if (ASolutionFile.solutionFolderItems.Contains(parentKey))
                {
                    value = ((ASolutionFile.SolutionFolderItem)ASolutionFile.solutionFolderItems[parentKey]).name;
                }

                // For example, project P nested under folder "Tools", which is nested under
                // "Libs", gives "Tools/" and then "Libs/Tools/". A step that is not a solution
                // folder adds just "/".
                folderName = value + "/" + folderName;

                projKey = parentKey;
            }

            return folderName;
        }

        /// <summary>
        /// Orders project and folder GUIDs by folder path plus name through SortedDictionary's
        /// default string ordering. GUIDs that share the same path and name keep their insertion
        /// order.
        /// </summary>
        private static ArrayList SortSlnProjList(Hashtable slnProjList)
        {
            ArrayList sortedSlnProjListKeys = new ArrayList();
            SortedDictionary<string, List<string>> slnProjSortedDictionary = new SortedDictionary<string, List<string>>();
            foreach (ProjectSection projSection in slnProjList.Values)
            {
                // The sort key is the folder prefix plus the project name, e.g. "Libs/Tools/Core".
                // Equal keys collect their GUIDs in one list.
                string key = GetFolderName(projSection.projGuid) + projSection.projName;
                List<string> values;
                if (!slnProjSortedDictionary.TryGetValue(key, out values))
                {
                    values = new List<string>();
                    values.Add(projSection.projGuid);
                    slnProjSortedDictionary.Add(key, values);
                }
                else
                {
                    values.Add(projSection.projGuid);
                }
            }
            // Folders use the same key form, so a folder sorts among the projects at its level by
            // its name.
            foreach (SolutionFolderItem folderSection in ASolutionFile.solutionFolderItems.Values)
            {
                string key = GetFolderName(folderSection.projGuid) + folderSection.name;
                List<string> values;
                if (!slnProjSortedDictionary.TryGetValue(key, out values))
                {
                    values = new List<string>();
                    values.Add(folderSection.projGuid);
                    slnProjSortedDictionary.Add(key, values);
                }
                else
                {
                    values.Add(folderSection.projGuid);
                }
            }
            // The dictionary's lists are appended in key order, which gives the final Project
            // block order.
            foreach (List<string> list in slnProjSortedDictionary.Values)
            {
                sortedSlnProjListKeys.AddRange(list);
            }

            return sortedSlnProjListKeys;
        }

        /// <summary>
        /// Sorts the collected keys, moves the startup project to the front, then writes the header
        /// and runs the write chain into finalSolutionFilePath. It relies on the tables already
        /// filled by ParseSolutionFile.
        /// </summary>
        public override void WriteSolutionFile(string startupProjectName)
        {
            this.sortedSlnConfigListKeys = ASolutionFile.SortCollection(ASolutionFile.slnConfigList.Keys);
            this.sortedProjConfigListKeys = ASolutionFile.SortCollection(ASolutionFile.projConfigList.Keys);
            sortedSlnProjListKeys = SortSlnProjList(ASolutionFile.slnProjList);

            if (startupProjectName != null)
            {
                // Only the first space-separated token is used, e.g. "Game extra" gives "Game".
                // The first project whose name matches becomes the first Project block.
                string[] tmp = startupProjectName.Split(' ');
                startupProjectName = tmp[0].Trim(new char[] { ' ', '\n', '\r', '\t' });

                foreach (ProjectSection tmpSection in ASolutionFile.slnProjList.Values)
                {
                    if (tmpSection.projName == startupProjectName)
                    {
                        // Removes the GUID before inserting it at index 0, so it is not listed
                        // twice.
                        sortedSlnProjListKeys.Remove(tmpSection.projGuid);
                        sortedSlnProjListKeys.Insert(0, tmpSection.projGuid);
                        break;
                    }
                }
            }

            // The writer uses StreamWriter's default encoding. It is also closed when writing
            // throws.
            using StreamWriter sw = new StreamWriter(finalSolutionFilePath);
            sw.WriteLine("Microsoft Visual Studio Solution File, Format Version {0}", slnVersion);
            sw.WriteLine("# Visual Studio {0}", vsVersionName);
            // Runs WriteProjectSection, WriteUnitTestSection and WriteGlobalSection in that order.
            write(sw);

            sw.Close();
        }
        /// <summary>
        /// Each "{a} = {b}" line is stored once in nestedProjects for rewriting, and recorded in
        /// parentProjects as b added to a's list. GetFolderName later follows that list.
        /// </summary>
        private void ParseNestedFolders(ref string fileString)
        {
            Match nestedFolders = Regex.Match(fileString, @"GlobalSection\(NestedProjects\)\s*=\s*preSolution[\s|\n|\t|\r\n]*(({[^\n=]*}\s*=\s*{[^\n=]*}[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection");
            if (nestedFolders.Success)
            {
                // Braces are removed from both GUIDs here and added back in the normalized line,
                // so differences in spacing between files do not create duplicates.
                MatchCollection nested = Regex.Matches(nestedFolders.Groups[1].ToString().Trim(), @"{([^\n=]*)}\s*=\s*{([^\n=]*)}");
                for (int index = 0; index < nested.Count; ++index)
                {
                    string parentProjGuid = nested[index].Groups[1].ToString().Trim();
                    string childProjGuid = nested[index].Groups[2].ToString().Trim();

                    string nestedSection = string.Format("{{{0}}} = {{{1}}}", parentProjGuid, childProjGuid);

                    if (!ASolutionFile.nestedProjects.Contains(nestedSection))
                    {
                        ASolutionFile.nestedProjects.Add(nestedSection, null);
                    }

                    // The first pairing creates the list. Later ones append b only if it is not
                    // already there, so parents[0] stays the first one seen.
                    if (!ASolutionFile.parentProjects.ContainsKey(parentProjGuid))
                    {
                        List<string> children = new List<string>();
                        children.Add(childProjGuid);
                        ASolutionFile.parentProjects.Add(parentProjGuid, children);
                    }
                    else
                    {
                        List<string> children = (List<string>)ASolutionFile.parentProjects[parentProjGuid];
                        if (!children.Contains(childProjGuid))
                        {
                            children.Add(childProjGuid);
                        }
                    }
                }
            }
            // The section is removed even when it was not matched, so that the leftover check in
            // ParseSolutionFile can pass.
            fileString = Regex.Replace(fileString, @"GlobalSection\(NestedProjects\)\s*=\s*preSolution[\s|\n|\t|\r\n]*(({[^\n=]*}\s*=\s*{[^\n=]*}[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection", "");
        }
        /// <summary>
        /// Takes the section body as a single file name by removing the "CategoryFile =" prefix.
        /// The key is the name as written, and the value is that name resolved against the source
        /// solution's directory.
        /// </summary>
        private void ParseUnitTestSection(ref string fileString)
        {
            Match unit = Regex.Match(fileString, @"GlobalSection\(TestCaseManagementSettings\)\s*=\s*postSolution[\s|\n|\t|\r\n]*(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection");
            if (unit.Success)
            {
                string file = unit.Groups[1].ToString().Trim();
                file = Regex.Replace(file, @"CategoryFile\s*=", "");
                file = file.Trim(new char[] { '\t', ' ', '\n', '\r' });
                if (!ASolutionFile.unitTestSectionList.Contains(file))
                {
                    String projDir = Path.GetDirectoryName(slnPath);
                    // Relative names resolve against the directory of the solution being parsed,
                    // because the file is copied from there when writing.
                    String path = NantToVSTools.Normalize(Path.Combine(projDir, file));
                    ASolutionFile.unitTestSectionList.Add(file, path);
                }
            }
            // Removing the section keeps it out of the leftover check in ParseSolutionFile.
            fileString = Regex.Replace(fileString, @"GlobalSection\(TestCaseManagementSettings\)\s*=\s*postSolution[\s|\n|\t|\r\n]*(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection", "");
        }
        /// <summary>
        /// Entries with this fixed type GUID are read as solution folders: group 1 is the name,
        /// group 3 the GUID without braces, and group 5 the optional SolutionItems body with one
        /// "file = file" line per item.
        /// </summary>
        private void ParseSolutionItems(ref string fileString)
        {
            String solutionItemsPattern = @"Project\(""{2150E333-8FDC-42A3-9474-1A3956D46DE8}""\)\s*=\s*""([^""]+)"",\s*""([^""]+)"",\s*""{([^""]+)}""[\s|\n|\t|\r\n]*(ProjectSection\(SolutionItems\)\s*=\s*postProject([^;{}]+)EndProjectSection)?[\s|\n|\t|\r\n]*EndProject";

            MatchCollection projSections = Regex.Matches(fileString, solutionItemsPattern);
            for (int ct = 0; ct < projSections.Count; ++ct)
            {
                SolutionFolderItem tmp = new SolutionFolderItem();
                tmp.projGuid = projSections[ct].Groups[3].ToString();
                tmp.name = projSections[ct].Groups[1].ToString();

                // Each item line has the form "path = path". Both sides are trimmed of spaces,
                // tabs and line breaks.
                MatchCollection solutionItems = Regex.Matches(projSections[ct].Groups[5].ToString().Trim(new char[] { ' ', '\n', '\r', '\t' }), @"([^=\n\r\t]+)=([^=\n\r\t]+)");
                for (int solItemsCt = 0; solItemsCt < solutionItems.Count; ++solItemsCt)
                {
                    string projFile = solutionItems[solItemsCt].Groups[1].ToString().Trim(new char[] { ' ', '\n', '\r', '\t' });
                    string projFile2 = solutionItems[solItemsCt].Groups[2].ToString().Trim(new char[] { ' ', '\n', '\r', '\t' });

                    // If the two sides differ, an error is printed, but the left-hand side is
                    // still recorded.
                    if (!projFile.Equals(projFile2))
                    {
                        string projectParseError = string.Format("ERROR: Unit Test Solution item invalid: {0}", projSections[ct].Groups[2]);
                        Console.WriteLine(projectParseError);
                    }

                    string fileExtension = Path.GetExtension(projFile);
                    string fileName = projFile;

                    if (!string.IsNullOrEmpty(fileExtension))
                    {
                        if (fileExtension.Equals(".vsmdi")
                                || fileExtension.Equals(".testrunconfig"))
                        {
                            // Only .vsmdi and .testrunconfig items are made absolute, against the
                            // source solution's directory. Other items keep the path exactly as
                            // written.
                            if (!Path.IsPathRooted(fileName))
                            {
                                fileName = Path.GetFullPath(
                                            NantToVSTools.Normalize(Path.Combine(
                                                    Path.GetDirectoryName(this.slnPath),
                                                    projFile
                                                ))
                                            );
                            }
                        }
                    }

                    tmp.filePath.Add(fileName);
                }

                // A folder GUID that was already seen from another solution gets this file's items
                // appended through Append rather than replaced.
                if (!ASolutionFile.solutionFolderItems.Contains(tmp.projGuid))
                {
                    ASolutionFile.solutionFolderItems.Add(tmp.projGuid, tmp);
                }
                else
                {
                    SolutionFolderItem v = (SolutionFolderItem)ASolutionFile.solutionFolderItems[tmp.projGuid];
                    if (v != null)
                    {
                        v.Append(tmp);
                    }
                }
            }

            // Removing the folder blocks here is what keeps ParseProjectSections from also
            // matching them.
            fileString = Regex.Replace(fileString, solutionItemsPattern, "");
        }

        /// <summary>
        /// Groups: 1 is the project type GUID, 2 the name, 3 the project file path, 4 the project
        /// GUID, and 6 the dependency lines. Paths are rebased against the final solution, and the
        /// same GUID seen in several files is merged.
        /// </summary>
        private void ParseProjectSections(ref string fileString)
        {
            // the new project section format for 2005 or 2008
            String projectSectionPattern = @"Project\(""{([^}]*)}""\)\s*=\s*""([^""]+)"",\s*""([^""]+)"",\s*""{([^""]+)}""[\s|\n|\t|\r\n]*(ProjectSection\(ProjectDependencies\)\s*=\s*postProject[\s|\n|\t|\r\n]*(({([^}=]+)}\s*=\s*{([^}=]+)}[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndProjectSection)?[\s|\n|\t|\r\n]*EndProject";

            MatchCollection projSections = Regex.Matches(fileString, projectSectionPattern);

            // process the project sections
            for (int ct = 0; ct < projSections.Count; ++ct)
            {
                ProjectSection tmp = default(ProjectSection);
                tmp.projTypeGuid = projSections[ct].Groups[1].ToString();
                tmp.projName = projSections[ct].Groups[2].ToString();
                // The project path is rewritten relative to the final solution location, so
                // entries coming from different source solutions can be compared.
                tmp.projVsProjLocation = GetRelativePathAgainstFinalSolutionPath(slnPath, projSections[ct].Groups[3].ToString(), false);
                tmp.projGuid = projSections[ct].Groups[4].ToString();

                tmp.projDepList = new Hashtable();
                tmp.buildableConfigsCompleted = false;
                tmp.activeBuildableConfigs = new Hashtable();

                // Each dependency line must read "{X} = {X}". Only the left GUID is kept, and only
                // once.
                MatchCollection projDeps = Regex.Matches(projSections[ct].Groups[6].ToString().Trim(), @"{([^}=]+)}\s*=\s*{([^}=]+)}");
                for (int projDepsCt = 0; projDepsCt < projDeps.Count; ++projDepsCt)
                {
                    // A line whose two GUIDs differ aborts parsing of the whole file.
                    if (!projDeps[projDepsCt].Groups[1].ToString().Trim().Equals(projDeps[projDepsCt].Groups[2].ToString().Trim()))
                    {
                        string errString = string.Format("ERROR: Project dependencies invalid for project {0} in {1}", tmp.projName, slnPath);
                        throw new NAnt.Core.BuildException(errString);
                    }

                    if (!tmp.projDepList.Contains(projDeps[projDepsCt].Groups[1].ToString().Trim()))
                    {
                        tmp.projDepList.Add(projDeps[projDepsCt].Groups[1].ToString().Trim(), null);
                    }
                }

                // The first occurrence of a GUID is stored as parsed. A repeat must point at the
                // same rebased location, or parsing aborts.
                if (!ASolutionFile.slnProjList.Contains(tmp.projGuid))
                {
                    ASolutionFile.slnProjList.Add(tmp.projGuid, tmp);
                }
                else
                {
                    // multiple projects with the same GUID detected
                    if (!((ProjectSection)ASolutionFile.slnProjList[tmp.projGuid]).projVsProjLocation.Equals(tmp.projVsProjLocation))
                    {
                        string errString = string.Format("\n ERROR: Project {0} found in \n {1} \n has different project file location {2} than the existing project with the same GUID \n {3} while processing \n {4}",
                                tmp.projGuid, slnPath, ((ProjectSection)ASolutionFile.slnProjList[tmp.projGuid]).projVsProjLocation,
                                tmp.projVsProjLocation, finalSolutionFilePath);
                        throw new NAnt.Core.BuildException(errString);
                    }
                    else
                    {
                        // Same GUID and location: only the dependency lists are combined. Name,
                        // type and configurations stay as first recorded.
                        Hashtable combinedHashtable = CombineHashtable(((ProjectSection)ASolutionFile.slnProjList[tmp.projGuid]).projDepList, tmp.projDepList);

                        ProjectSection prjSection = (ProjectSection)ASolutionFile.slnProjList[tmp.projGuid];
                        prjSection.projDepList = combinedHashtable;

                        // Remove and Add replace the table entry with the section that now holds
                        // the merged dependency list.
                        ASolutionFile.slnProjList.Remove(tmp.projGuid);
                        ASolutionFile.slnProjList.Add(tmp.projGuid, prjSection);

                        continue;
                    }
                }
            }

            fileString = Regex.Replace(fileString, projectSectionPattern, "");
        }

        /// <summary>
        /// Reads each project's group of Scc lines, in order: unique name, project name, local
        /// path, provider, optional CanCheckoutShared, and relativized file path. Path fields are
        /// rebased before storage, and the key is the rebased unique name.
        /// </summary>
        private void ParseSourceCodeControSection(ref string fileString)
        {
            Match sccSection = Regex.Match(fileString, @"GlobalSection\(SourceCodeControl\)\s*=\s*preSolution[\s|\n|\t|\r\n]*(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection");
            if (sccSection.Success)
            {
                // CanCheckoutShared is optional, so group 6 is empty for projects that lack it. A
                // group that does not follow this exact order is not matched.
                MatchCollection sccSettings = Regex.Matches(sccSection.Groups[1].ToString().Trim(), @"SccProjectUniqueName\d+\s*=\s*([^\n=]*)[\s|\n|\t|\r\n]*SccProjectName\d+\s*=\s*([^\n=]*)[\s|\n|\t|\r\n]*SccLocalPath\d+\s*=\s*([^\n=]*)[\s|\n|\t|\r\n]*SccProvider\d+\s*=\s*([^\n=]*)[\s|\n|\t|\r\n]*(CanCheckoutShared\s*=\s*([^\n=]*)[\s|\n|\t|\r\n]*)?SccProjectFilePathRelativizedFromConnection\d+\s*=\s*([^\n=]*)[\s|\n|\t|\r\n]*");
                for (int sccSetCt = 0; sccSetCt < sccSettings.Count; ++sccSetCt)
                {
                    SccSettingSection sccSetting = default(SccSettingSection);
                    sccSetting.sccProjectUniqueName = GetRelativePathAgainstFinalSolutionPath(slnPath, sccSettings[sccSetCt].Groups[1].ToString().Trim(), false);
                    sccSetting.sccProjectName = sccSettings[sccSetCt].Groups[2].ToString().Trim();
                    sccSetting.sccLocalPath = GetRelativePathAgainstFinalSolutionPath(slnPath, sccSettings[sccSetCt].Groups[3].ToString().Trim(), true);
                    sccSetting.sccProvider = sccSettings[sccSetCt].Groups[4].ToString().Trim();

                    sccSetting.canCheckoutShared = sccSettings[sccSetCt].Groups[6].ToString().Trim();
                    sccSetting.sccProjectFilePathRelativizedFromConnection = GetRelativePathAgainstFinalSolutionPath(slnPath, sccSettings[sccSetCt].Groups[7].ToString().Trim(), true);

                    if (!ASolutionFile.srcCodeControlList.Contains(sccSetting.sccProjectUniqueName))
                    {
                        ASolutionFile.srcCodeControlList.Add(sccSetting.sccProjectUniqueName, sccSetting);
                    }
                    else
                    {
                        SccSettingSection existingSetting = (SccSettingSection)ASolutionFile.srcCodeControlList[sccSetting.sccProjectUniqueName];

                        // A repeated project must agree on these four fields. canCheckoutShared is
                        // not compared, and the first setting seen is kept.
                        if (existingSetting.sccProjectName != sccSetting.sccProjectName
                                || existingSetting.sccLocalPath != sccSetting.sccLocalPath
                                || existingSetting.sccProvider != sccSetting.sccProvider
                                || existingSetting.sccProjectFilePathRelativizedFromConnection != sccSetting.sccProjectFilePathRelativizedFromConnection)
                        {
                            string errString = string.Format("Error: Project {0} has inconsistent source control settings cross solution files", sccSetting.sccProjectUniqueName);
                            throw new NAnt.Core.BuildException(errString);
                        }
                    }
                }
            }

            fileString = Regex.Replace(fileString, @"GlobalSection\(SourceCodeControl\)\s*=\s*preSolution[\s|\n|\t|\r\n]*(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection", "");
        }

        /// <summary>
        /// Each "left = right" line adds its trimmed left side once. For example, "Debug|Win32 =
        /// Debug|Win32" adds "Debug|Win32". A file without this section aborts parsing.
        /// </summary>
        private void ParseSolutionConfigSection(ref string fileString)
        {
            Match solConfigSection = Regex.Match(fileString, @"GlobalSection\(SolutionConfigurationPlatforms\)\s*=\s*preSolution[\s|\n|\t|\r\n]*(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection");
            if (solConfigSection.Success)
            {
                MatchCollection matches = Regex.Matches(solConfigSection.Groups[1].ToString().Trim(), @"([^\n=]*)\s*=\s*[^\n=]");
                for (int ct = 0; ct < matches.Count; ++ct)
                {
                    if (!ASolutionFile.slnConfigList.Contains(matches[ct].Groups[1].ToString().Trim()))
                    {
                        ASolutionFile.slnConfigList.Add(matches[ct].Groups[1].ToString().Trim(), null);
                    }
                }
            }
            else
            {
                string errString = string.Format("ERROR: {0} is missing SolutionConfiguration Section", slnPath);
                throw new NAnt.Core.BuildException(errString);
            }

            fileString = Regex.Replace(fileString, @"GlobalSection\(SolutionConfigurationPlatforms\)\s*=\s*preSolution[\s|\n|\t|\r\n]*(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection", "");
        }

        /// <summary>
        /// For every ActiveCfg line this records the mapping, the solution that first supplied it,
        /// whether Build.0 and Deploy.0 lines exist, and the project's own buildable mapping. A
        /// later solution that maps the same key differently aborts parsing.
        /// </summary>
        private void ParseProjectConfigSection(ref string fileString)
        {
            Match projConfigSection = Regex.Match(fileString, @"GlobalSection\(ProjectConfigurationPlatforms\)\s*=\s*postSolution[\s|\n|\t|\r\n]*(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection");
            if (projConfigSection.Success)
            {
                // For example, "{1234}.Debug|Win32.ActiveCfg = Release|Win32" gives the key
                // "{1234}.Debug|Win32" and the value "Release|Win32".
                MatchCollection matches = Regex.Matches(projConfigSection.Groups[1].ToString().Trim(), @"({[^\n=]*}\.[^\.]*)\.ActiveCfg\s*=\s*([^\n=]*)");
                for (int ct = 0; ct < matches.Count; ++ct)
                {
                    string key = matches[ct].Groups[1].ToString().Trim();
                    if (!ASolutionFile.projConfigList.Contains(key))
                    {
                        // The version and source path are saved under the key and under key +
                        // "slnfile", so a later conflict can name both solutions.
                        ASolutionFile.projConfigListWithRwconfigVersion.Add(key, rwcfgVersion);
                        ASolutionFile.projConfigListWithRwconfigVersion.Add(key + "slnfile", slnPath);

                        ASolutionFile.projConfigList.Add(key, matches[ct].Groups[2].ToString().Trim());

                        // Build.0 is found by plain substring search over the whole remaining
                        // text, not just this section.
                        if (fileString.IndexOf(key + ".Build.0") == -1)
                        {
                            if (!ASolutionFile.projConfigListNoBuild.Contains(key))
                            {
                                ASolutionFile.projConfigListNoBuild.Add(key, "");
                            }
                        }
                        else
                        {
                            // A buildable key is added to the project's activeBuildableConfigs as
                            // config name to project config, e.g. "Debug|Win32" to
                            // "Release|Win32". WriteProjectConfigList inherits from these entries.
                            Match projMatch = Regex.Match(key, @"{([^\n=]*)}\.([^\.]*)");
                            ((ProjectSection)ASolutionFile.slnProjList[projMatch.Groups[1].ToString()]).activeBuildableConfigs.Add(projMatch.Groups[2].ToString(), matches[ct].Groups[2].ToString().Trim());
                        }

                        // Deploy.0 lines mark the key so that WriteProjectConfigList emits a
                        // Deploy.0 line for it.
                        if (fileString.IndexOf(key + ".Deploy.0") != -1)
                        {
                            if (!ASolutionFile.projConfigListDeployable.Contains(key))
                            {
                                ASolutionFile.projConfigListDeployable.Add(key, "");
                            }
                        }
                    }
                    else
                    {
                        // A repeated key with the same value is ignored. Only a differing value
                        // raises an error.
                        if (!((string)ASolutionFile.projConfigList[key]).Equals(matches[ct].Groups[2].ToString().Trim()))
                        {
                            string prevRwconfigUsed = (string)ASolutionFile.projConfigListWithRwconfigVersion[key];
                            string prevSlnPath = (string)ASolutionFile.projConfigListWithRwconfigVersion[key + "slnfile"];
                            string errString = "";

                            Match prjSectionMatch = Regex.Match(key, @"{([^\n=]*)}\.([^\.]*)");
                            string prjName = ((ProjectSection)ASolutionFile.slnProjList[prjSectionMatch.Groups[1].ToString()]).projName;

                            // The message depends on which side came from rwconfig "1.x": the
                            // earlier solution is checked first, then the current one.
                            if (prevRwconfigUsed == "2" && rwcfgVersion == "2")
                            {
                                errString = string.Format("\n\nERROR: Conflicting active configurations were found for project '{0}' in\n {1} and \n{2}.",
                                        prjName,
                                            prevSlnPath,
                                                slnPath);
                            }
                            else if (prevRwconfigUsed == "1.x")
                            {
                                string rwConfigSlnType = Path.GetFileNameWithoutExtension(prevSlnPath);
                                errString = string.Format("\n\nError: Conflicting active configurations were found for project '{0}' in \n{1} and \n{2}. " +
                                                        "\n\nProbable reason: {1} was generated by the old rwconfig1.x target 'generate-sln-all'." +
                                                        " \n\nPlease update your '{3}' package to use a version which supports rwconfig-2.x or email Framework Users for help!",
                                        prjName, prevSlnPath, slnPath, rwConfigSlnType);
                            }
                            else if (rwcfgVersion == "1.x")
                            {
                                string rwConfigSlnType = Path.GetFileNameWithoutExtension(slnPath);
                                errString = string.Format("\n\nError: Conflicting active configurations were found for project '{0}' in \n{1} and \n{2}. " +
                                                        "\n\nProbable reason: {2} was generated by the old rwconfig1.x target 'generate-sln-all'." +
                                                        " \n\nPlease update your '{3}' package to use a version which supports rwconfig-2.x or email Framework Users for help!",
                                        prjName, prevSlnPath, slnPath, rwConfigSlnType);
                            }

                            // The exception is thrown for every differing mapping, whichever
                            // message was chosen.
                            throw new NAnt.Core.BuildException(errString);
                        }
                    }
                }
            }
            else
            {
                string errString = string.Format("ERROR: {0} is missing ProjectConfiguration Section", slnPath);
                throw new NAnt.Core.BuildException(errString);
            }

            fileString = Regex.Replace(fileString, @"GlobalSection\(ProjectConfigurationPlatforms\)\s*=\s*postSolution[\s|\n|\t|\r\n]*(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection", "");
        }
        /// <summary>
        /// Reads slnPath, checks its format version, removes # lines, and runs the parse chain.
        /// Afterwards nothing but an empty Global shell may be left. Any failure, including
        /// BuildExceptions raised here, is rethrown as a new BuildException that carries the full
        /// text of the original exception.
        /// </summary>
        public override ASolutionFile ParseSolutionFile()
        {
            if (parse == null)
            {
                Console.WriteLine("ERROR: SolutionFileVs05 can't find any parsing functions!");
                // Returns null here instead of throwing, so the caller has to handle a null
                // result.
                return null;
            }
            try
            {
                if (slnPath != null)
                {
                    StringBuilder fileString = new StringBuilder();

                    using (StreamReader fileText = new StreamReader(slnPath))
                    {
                        string oneLine;

                        while ((oneLine = fileText.ReadLine()) != null)
                        {
                            // AppendLine ends every line with Environment.NewLine, whatever line
                            // endings the file used.
                            fileString.AppendLine(oneLine);
                        }
                    }
                    string fileContents = fileString.ToString();
                    Match slnVersionMatch = Regex.Match(fileContents, @"Microsoft Visual Studio Solution File, Format Version (\d+.\d\d)");
                    // When the header is missing, the group is empty, so the comparison fails and
                    // the same version error is thrown.
                    if (!slnVersionMatch.Groups[1].ToString().Equals(slnVersion))
                    {
                        string exceptTxt = string.Format("Error: Solution version {0} is found in {1} where version {2} is expected!", slnVersionMatch.Groups[1].ToString(), slnPath, slnVersion);
                        throw new NAnt.Core.BuildException(exceptTxt);
                    }
                    // The header is removed so that the leftover check below does not see it.
                    fileContents = Regex.Replace(fileContents, @"Microsoft Visual Studio Solution File, Format Version (\d+.\d\d)", "");

                    //get rid of comments: normally we use # to begin comment session
                    while (Regex.IsMatch(fileContents, @"#\s*[^\n]*\n"))
                    {
                        // Removes everything from each # to the end of its line, including the "#
                        // Visual Studio" line, and repeats until no match is left.
                        fileContents = Regex.Replace(fileContents, @"#\s*[^\n]*\n", Environment.NewLine);
                    }
                    // The delegates run in RegisterMemberFuncs order, and each shortens
                    // fileContents.
                    parse(ref fileContents);
                    // Only Global, an optional SolutionProperties with HideSolutionNode = FALSE,
                    // an optional empty ExtensibilityGlobals section and EndGlobal may remain. Any
                    // other leftover text counts as an unsupported section.
                    if (!Regex.IsMatch(fileContents.Trim(), @"^Global[\s|\n|\t|\r\n]*(GlobalSection\(SolutionProperties\)[\s|\n|\t|\r\n]*=[\s|\n|\t|\r\n]*preSolution[\s|\n|\t|\r\n]*HideSolutionNode[\s|\n|\t|\r\n]*=[\s|\n|\t|\r\n]*FALSE[\s|\n|\t|\r\n]*EndGlobalSection)?(GlobalSection\(ExtensibilityGlobals\)[\s|\n|\t|\r\n]*=[\s|\n|\t|\r\n]*postSolution[\s|\n|\t|\r\n]*EndGlobalSection)?[\s|\n|\t|\r\n]*EndGlobal"))
                    {
                        string exceptTxt = string.Format("Exception: Found unsupported section(s) in VS{0} solution file {1}!", vsVersionName, slnPath);
                        // Prints the leftover text so the unsupported section can be found.
                        Console.WriteLine(fileContents);
                        throw new NAnt.Core.BuildException(exceptTxt);
                    }


                }
                else//bad solution file path
                {
                    string exceptionText = "ERROR: Solution file path is null!";
                    throw new NAnt.Core.BuildException(exceptionText);
                }
            }
            catch (Exception e)
            {
                // Wraps every exception in the try, including the BuildExceptions thrown above, so
                // callers always receive a BuildException.
                throw new NAnt.Core.BuildException(e.ToString());
            }
            // Returns the instance itself. The parsed data lives in the static ASolutionFile
            // tables.
            return this;
        }
    }
}
