/*
 * Merges several MSBuild C++ project files named by the task's inputs into one .vcxproj, and also
 * writes merged .user and .filters companion files next to it. ExecuteTask loads every input as an
 * XmlDocument and streams the result through a single XmlTextWriter, calling the merge steps in a
 * fixed order: project configurations, globals, props imports and configuration groups, remaining
 * per-input elements, project references, source items, target imports and extensions. Each input
 * gets a condition string built from its own configurations, and that array, indexed in input
 * order, ties every copied element back to the configurations it came from. WriteItem copies nodes
 * recursively and rewrites file paths in Include attributes relative to the output directory; it
 * and MergeProjectReferences assign the rewritten paths back into the loaded documents.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using System.IO;

using NAnt.Core;
using NAnt.Core.Attributes;
using NAnt.Core.Logging;
using NAnt.Core.Util;

namespace DRASANEX.nantToVSTools
{
	/// <summary>
	/// Registers the task under this element name, so NAnt build files invoke it as
	/// &lt;mergemyvcproj_msbuild&gt;.
	/// </summary>
	[TaskName("mergemyvcproj_msbuild")]
	public class MergeMyVcproj_MSBuild : MergeMyVcproj
	{
	    /// <summary>
	    /// Include values of ProjectConfiguration items already written. It is an instance field,
	    /// so a configuration written once is not written again by this task object, even when it
	    /// appears in several inputs.
	    /// </summary>
	    private Dictionary<String, bool> processedConfigs = new Dictionary<String, bool>();

        protected override void ExecuteTask()
        {
			NantToVSTools.SetPortable(Project);

            //If the output or name attributes are null we need to figure out what the name of the project will be.
            if (_name == null && _output == null)
                _name = ValidateProjectsCommonName();
            else if (_name != null && _output != null)
                throw new BuildException("You must specify only one of 'output=<filePath>', 'name=<project name>', or none");

          	// Convert.ToBoolean returns false for a missing (null) property, so instrumentation is
          	// off unless the property is set; a value other than true/false throws
          	// FormatException.
          	bool instrument_build = Convert.ToBoolean(Project.Properties["instrument-build"]);
            string instrument_build_filename = Project.Properties["instrument-build-filename"];
            // One GUID per run is put into every start and end record, so the records of this
            // merge can be paired in a shared instrumentation file.
            System.Guid guid = Guid.NewGuid();
            // Records are only appended when the instrumentation file already exists; it is never
            // created here.
            if (instrument_build && File.Exists(instrument_build_filename))
            {
	            StreamWriter sw = File.AppendText(instrument_build_filename);
                sw.WriteLine("BIS   /tags/{0}{1}MergeVcproj/MergeVcproj/Package/[value={0}]",OutputName,guid);
                sw.WriteLine("BIS   /tags/{0}{1}MergeVcproj/MergeVcproj/MarkerName/[value={0}]",OutputName,guid);
                sw.WriteLine("BIS   /tags/{0}{1}MergeVcproj/MergeVcproj/StartTime/[value={2}]",OutputName,guid,DateTime.Now.ToString("M/d/yyyy hh:mm:ss.fff tt"));
				sw.WriteLine("BIS   /tags/{0}{1}MergeVcproj/MergeVcproj/Config/[value={2}]",OutputName,guid,Project.Properties["config"]);
                sw.Close();
            }
  	          
			Log.WriteLine("{0}Merging '{1}.vcxproj'",LogPrefix,OutputName);

            // create smart output directory
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Output));

            // Input documents stay in input order; every per-input array below, including
            // config_conditions, is indexed by the same position.
            List<XmlDocument> xmlDocList = LoadProjectDocuments();

            using XmlTextWriter writer = CreateXmlWriter(Output);
            // CreateXmlWriter has already opened the Project root element, so this attribute lands
            // on the root.
            writer.WriteAttributeString("DefaultTargets", "Build");

            // Must run first: the per-input configuration lists it returns are what
            // MergeImportPropsAndConfigurations turns into condition strings.
            List<List<String>> project_configs = MergeItemGroup_ProjectConfigurations(xmlDocList, writer);
            MergePropertyGroup_Globals(xmlDocList, writer);
            // Returns one condition per input, e.g.
            // "'$(Configuration)|$(Platform)'=='Debug|Win32'", used by all later steps to scope
            // that input's elements.
            string[] config_conditions = MergeImportPropsAndConfigurations(xmlDocList, writer, project_configs);

            // Copies each input's remaining top-level elements, skipping the labels and tags
            // handled by the dedicated steps around it.
            for (int c = 0; c < xmlDocList.Count; c++)
                AddProjectElements(xmlDocList[c], writer, config_conditions[c]);

            // Passed to MergeProjectReferences for each input, but nothing is added to it there.
            Dictionary<string, bool> processedReferences = new Dictionary<string, bool>();
            // All project references from all inputs share this one ItemGroup; each reference
            // carries its own input's condition.
            writer.WriteStartElement("ItemGroup");
            for (int c = 0; c < xmlDocList.Count; c++)
                MergeProjectReferences(writer, xmlDocList[c], config_conditions[c], processedReferences);

            // Closes the shared ProjectReferences ItemGroup.
            writer.WriteEndElement();

            MergeItemGroup_MyFiles(xmlDocList, writer, config_conditions);

            MergeImportTargets(xmlDocList, writer, config_conditions);
            MergeProjectExtensions(xmlDocList, writer);

            // Closes the Project root opened by CreateXmlWriter; the main file must be complete
            // before the companion files are written.
            writer.WriteEndElement();
            writer.Close();
            
            // The .user and .filters files are written from the inputs' own companion files,
            // independent of the merged document.
            MergeUserFiles_MSBuild(Output);
            MergeFilterFiles();
            
            if (instrument_build && File.Exists(instrument_build_filename))
            {
	            StreamWriter sw = File.AppendText(instrument_build_filename);
                sw.WriteLine("BIS   /tags/{0}{1}MergeVcproj/MergeVcproj/EndTime/[value={2}]",OutputName,guid,DateTime.Now.ToString("M/d/yyyy hh:mm:ss.fff tt"));
                sw.Close();
            }
        }

        /// <summary>
        /// Builds "&lt;output&gt;.filters" from the ".filters" file beside each input. Everything
        /// goes into one ItemGroup: the children of every source ItemGroup and any other top-level
        /// element, each written once per key.
        /// </summary>
        protected void MergeFilterFiles()
        {
            try
            {
                using XmlTextWriter writer = CreateXmlWriter(Output + ".filters");
                Dictionary<String, bool> processedItems = new Dictionary<String, bool>();

                writer.WriteStartElement("ItemGroup");

                foreach (NAnt.Core.FileItem item in Inputs.FileItems)
                {
                    // Inputs without a .filters file are skipped; if none has one, the result is
                    // an empty ItemGroup.
                    if (File.Exists(item.FullPath + ".filters"))
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.Load(item.FileName + ".filters");

                        if (doc != null)
                        {
                            // Directory of the filters file, used to turn relative Include paths
                            // into absolute ones for the duplicate key.
                            string dir = System.IO.Path.GetDirectoryName(UriFactory.CreateUri(doc.BaseURI).LocalPath);

                            // Iterate through all nodes at the first depth.
                            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                            {
                                if (node.Name == "ItemGroup")
                                {
                                    // @note Child nodes for ItemGroup for Filter projects.

                                    foreach (XmlNode child in node.ChildNodes)
                                    {
                                        string file = child.Attributes["Include"].Value;

                                        // Filter entries name folders of the filter tree, not
                                        // files, so their Include is used as the key unchanged.
                                        if (child.Name != "Filter" && !String.IsNullOrEmpty(dir))
                                            file = System.IO.Path.GetFullPath(Normalize(System.IO.Path.Combine(dir, file)));

                                        // Key example: "ClCompile:C:\src\a.cpp". Two inputs
                                        // listing the same file under the same element name reach
                                        // the same key, and only the first occurrence is written.
                                        string key = child.Name + ":" + file;

                                        if (!processedItems.ContainsKey(key))
                                        {
                                            // WriteItem rewrites Include paths relative to the
                                            // output directory; the absolute path above serves
                                            // only as the key.
                                            WriteItem(writer, child);
                                            processedItems.Add(key, true);
                                        }
                                    }
                                }
                                else if (node.NodeType == XmlNodeType.Element)
                                {
                                    // Other elements are keyed by name and Include value, so
                                    // only repeats of the same node collapse to one.
                                    string key = node.Name + ":" + (node.Attributes["Include"] == null ? "" : node.Attributes["Include"].Value);

                                    if (!processedItems.ContainsKey(key))
                                    {
                                        WriteItem(writer, node);
                                        processedItems.Add(key, true);
                                    }
                                }
                            }
                        }
                    }
                }

                // First end element closes the ItemGroup, the second the Project root.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.Close();

            }
            catch (Exception e)
            {
                // Any failure while merging filters is rethrown as a BuildException carrying the
                // full exception text.
                throw new BuildException("Failed generating filters file for '" + Output + "'!\n" + e.ToString());
            }
        }

        /// <summary>
        /// Merges source-file items from every input's "MyFiles" ItemGroup into one ItemGroup. Each
        /// distinct file appears once; for each input whose configurations don't build it, an
        /// ExcludedFromBuild element is written, conditioned on that input's configurations.
        /// </summary>
        protected void MergeItemGroup_MyFiles(List<XmlDocument> xmlDocList, XmlTextWriter writer, string[] config_conditions)
        {
            Dictionary<String, FileEntry> files = new Dictionary<string, FileEntry>();
            for (int c = 0; c < xmlDocList.Count; c++)
            {
                // Matches every element of any name inside ItemGroup elements labelled MyFiles.
                XmlNodeList nodes = GetFilteredNodes("ItemGroup", "[@Label='MyFiles']/msb:*", xmlDocList[c]);

                string condition = config_conditions[c];
                foreach (XmlNode node in nodes)
                {
                    XmlAttribute includeAtt = node.Attributes["Include"];
                    if (includeAtt != null && !String.IsNullOrEmpty(includeAtt.Value))
                    {
                        String file = includeAtt.Value;
                        // Macro paths such as "$(IntDir)x.obj" and rooted paths are left as they
                        // are; other paths are made absolute against the source project's
                        // directory, so the same file from different inputs gives one key.
                        if (!file.StartsWith("$(") && !Path.IsPathRooted(file))
                        {
                            file = Path.GetFullPath(Normalize(Path.Combine(Path.GetDirectoryName(UriFactory.CreateUri(node.BaseURI).LocalPath), file)));
                        }

                        // Keyed by element name and path, so one file listed under two element
                        // names makes two entries; the warning below only fires when the names
                        // differ but the keys match.
                        String key = node.Name + "/:/" + file;

                        FileEntry file_entry;
                        if (!files.TryGetValue(key, out file_entry))
                        {
                            file_entry = new FileEntry();
                            file_entry.file = file;
                            file_entry.tool = node.Name;
                            // Every slot starts as excluded; only inputs that list the file
                            // without an exclusion clear their slot.
                            file_entry.excluded_configs = new bool[config_conditions.Length];
                            for (int i = 0; i < config_conditions.Length; i++)
                                file_entry.excluded_configs[i] = true;

                            files.Add(key, file_entry);
                        }
                        else if (file_entry.tool != node.Name)
                        {
                            Log.WriteLine("WARNING! nantToVSTools error, the same file {0} refrerences different build tools: {1} and {2}",
                                          file_entry.file,
                                          file_entry.tool,
                                          node.Name
                                         );
                        }

                        // If one configuration does not mark the file as an excluded, it cannot be an excluded file.
                        bool excluded = false;
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            // Treated as an exclusion when the ExcludedFromBuild text does not
                            // contain "false" (case-insensitive) and its Condition is missing or
                            // contains this input's whole condition string.
                            if (child.Name == "ExcludedFromBuild" && (child.InnerText == null || child.InnerText.IndexOf("false", StringComparison.InvariantCultureIgnoreCase) == -1))
                            {
                                XmlAttribute att = child.Attributes["Condition"];
                                if (att == null || att.Value.IndexOf(condition) != -1)
                                    excluded = true;
                            }
                        }

                        if (!excluded)
                        {
                            // Example with three inputs: a file listed unexcluded by inputs 0 and
                            // 2 ends with [false, true, false], so one ExcludedFromBuild is
                            // written, conditioned on input 1.
                            file_entry.excluded_configs[c] = false;
                            file_entry.num_included_configs++;
                        }

                        // Each source node is kept with its input's condition, so its other child
                        // settings can later be written scoped to that input.
                        FileEntry.NodeEntry node_entry = new FileEntry.NodeEntry();
                        node_entry.condition = condition;
                        node_entry.node = node;
                        file_entry.conditioned_nodes.Add(node_entry);
                    }
                }
            }

            writer.WriteStartElement("ItemGroup");

            // Write required exclusions and included custome items per
            // file and configuration.
            foreach (FileEntry file_entry in files.Values)
            {
                writer.WriteStartElement(file_entry.tool);

                string file_rel = file_entry.file;
                // Macro paths are written as they are; other paths are made relative to the output
                // directory.
                if (!file_rel.StartsWith("$("))
                {
                    file_rel = NantToVSTools.GetRelativeFileName(file_entry.file, Path.GetDirectoryName(Output));
                }
                writer.WriteAttributeString("Include", file_rel);

                // Inputs that never list the file also keep their slot set to true, so the file is
                // excluded from those inputs' configurations.
                for (int i = 0; i < file_entry.excluded_configs.Length; i++)
                {
                    if (file_entry.excluded_configs[i])
                    {
                        writer.WriteStartElement("ExcludedFromBuild");
                        writer.WriteAttributeString("Condition", config_conditions[i]);
                        writer.WriteString("true");
                        writer.WriteEndElement();
                    }
                }

                // Write custom items
                foreach (FileEntry.NodeEntry node_entry in file_entry.conditioned_nodes)
                {
                    // ExcludedFromBuild children are skipped here because exclusions were already
                    // written per input above.
                    foreach (XmlNode child in node_entry.node.ChildNodes)
                    {
                        if (child.Name == "ExcludedFromBuild")
                            continue;
                        // Each per-file setting gets the condition of the input it came from, so
                        // settings from different inputs don't mix.
                        WriteItem(writer, child, node_entry.condition);
                    }
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Labels of top-level groups that have dedicated merge steps; AddProjectElements skips
        /// them.
        /// </summary>
        private static readonly Dictionary<String, bool> customProcessedLabels = new Dictionary<String, bool>();
        /// <summary>
        /// Top-level element names that AddProjectElements skips: imports are written by
        /// ImportProject and extensions by MergeProjectExtensions.
        /// </summary>
        private static readonly Dictionary<String, bool> customProcessedTags = new Dictionary<String, bool>();
        /// <summary>
        /// Element names whose Include WriteItem copies unchanged instead of treating as a file
        /// path. ProjectReference Includes are already rewritten by MergeProjectReferences.
        /// </summary>
        private static readonly Dictionary<String, bool> customIncludeTags = new Dictionary<String, bool>();

        static MergeMyVcproj_MSBuild()
        {
            customProcessedLabels.Add("ProjectConfigurations"   , true);
            customProcessedLabels.Add("Globals"                 , true);
            customProcessedLabels.Add("MyFiles"                 , true);
            customProcessedLabels.Add("ProjectReferences"       , true);
            customProcessedLabels.Add("ExtensionTargets"        , true);
            customProcessedLabels.Add("Configuration"           , true);
            customProcessedLabels.Add("ExtensionSettings"       , true);
            customProcessedLabels.Add("PropertySheets"          , true);
            
            customProcessedTags  .Add("ProjectExtensions"       , true);
            customProcessedTags  .Add("Import"                  , true);

            customIncludeTags    .Add("ProjectConfiguration"    , true);
            customIncludeTags    .Add("Filter"                  , true);
            customIncludeTags    .Add("ProjectReference"        , true);
            customIncludeTags    .Add("Xml"                     , true);
        }


        /// <summary>
        /// Loads every input file as XML, in input order. XML syntax errors and missing files are
        /// passed to CloseFileAndThrowError with the file name and message; other exceptions
        /// propagate as they are.
        /// </summary>
        private List<XmlDocument> LoadProjectDocuments()
        {
            List<XmlDocument> xmlDocList = new List<XmlDocument>();
            foreach (NAnt.Core.FileItem item in Inputs.FileItems)
            {
                XmlDocument doc = new XmlDocument();
                // With a null resolver, no external DTDs or entities are fetched while loading.
                doc.XmlResolver = null;

                try
                {
                    doc.Load(item.FileName);
                }
                catch (XmlException ex)
                {
                    CloseFileAndThrowError(null, string.Format("Error trying to open " + item.FileName + ": {0}", ex.Message));
                }
                catch (FileNotFoundException ex)
                {
                    CloseFileAndThrowError(null, string.Format("Error trying to open " + item.FileName + ": {0}", ex.Message));
                }

                xmlDocList.Add(doc);
            }

            // An empty input set is reported the same way as a failed load.
            if (xmlDocList.Count == 0)
                CloseFileAndThrowError(null, "The merge inputs are empty.");

            return xmlDocList;
        }

        /// <summary>
        /// Enumerating DocumentElement visits its direct children only, so nested elements are
        /// copied by WriteItem's recursion rather than checked here.
        /// </summary>
        protected void AddProjectElements(XmlDocument xmlDoc, XmlTextWriter writer, string condition)
        {
            foreach (XmlNode node in xmlDoc.DocumentElement)
            {
                // Skip project extensions and import tags
                if (customProcessedTags.ContainsKey(node.Name))
                    continue;

                // Comments have no attributes; WriteItem writes nothing for them.
                XmlAttribute att = node.Attributes == null ? null : node.Attributes["Label"];
                // A labelled group is skipped only when its label is in the table; groups with
                // other labels or no label are copied and conditioned.
                if (att != null && customProcessedLabels.ContainsKey(att.Value))
                    continue;

                WriteItem(writer, node, condition);
            }
        }

        /// <summary>
        /// Merges the UserProperties attributes of every input into one element. For a name present
        /// in several inputs, the value from the earliest input wins.
        /// </summary>
        protected void MergeProjectExtensions(List<XmlDocument> xmlDocList, XmlTextWriter writer)
        {
            Dictionary<string, string> user_props = new Dictionary<string, string>();
            for (int c = 0; c < xmlDocList.Count; c++)
            {
                XmlNodeList nodes = GetFilteredNodes("ProjectExtensions", "/msb:VisualStudio/msb:UserProperties", xmlDocList[c]);
                foreach (XmlNode node in nodes)
                {
                    foreach (XmlAttribute att in node.Attributes)
                    {
                        if (!user_props.ContainsKey(att.Name))
                            user_props.Add(att.Name, att.Value);
                    }
                }
            }

            if (user_props.Count > 0)
            {
                writer.WriteStartElement("ProjectExtensions");
                writer.WriteStartElement("VisualStudio");
                writer.WriteStartElement("UserProperties");
                
                // Names are sorted with the default string comparer, so the output order does not
                // depend on input order.
                string[] key_names = new string[user_props.Count];
                user_props.Keys.CopyTo(key_names, 0);
                Array.Sort(key_names);

                foreach (string name in key_names)
                {
                    string val = user_props[name];
                    writer.WriteAttributeString(name, val);
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// The first input that has a ".user" file supplies the base document; only the top-level
        /// PropertyGroup elements of each later ".user" file are appended to its root. Nothing is
        /// saved when no input has one.
        /// </summary>
        protected void MergeUserFiles_MSBuild(string finalVcprojFilePath)
        {
            XmlDocument mergeResult = null;
            XmlNamespaceManager nsmgr = null;
            
            try
            {
                string mergedFilePath = finalVcprojFilePath + ".user";
                foreach (NAnt.Core.FileItem item in Inputs.FileItems)
                {
                    if (File.Exists(item.FullPath + ".user"))
                    {
                        if (mergeResult == null)
                        {
                            mergeResult = new XmlDocument();
                            mergeResult.XmlResolver = null;
                            nsmgr = new XmlNamespaceManager(mergeResult.NameTable);
                            // Prefix for the MSBuild 2003 namespace, needed because the XPath
                            // queries below name elements in that namespace.
                            nsmgr.AddNamespace("msb", "http://schemas.microsoft.com/developer/msbuild/2003");
                            mergeResult.Load(item.FileName + ".user");
                        }
                        else
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.XmlResolver = null;
                            doc.Load(item.FileName + ".user");
                            XmlNodeList nodes = doc.DocumentElement.SelectNodes("/msb:Project/msb:PropertyGroup", nsmgr);
                            for (int i = 0; i < nodes.Count; i++)
                            {
                                // The clone is imported into mergeResult before appending, because
                                // a node cannot be appended to a document other than its owner.
                                XmlNode clone = nodes[i].Clone();
                                mergeResult.DocumentElement.SelectSingleNode("/msb:Project", nsmgr).AppendChild(mergeResult.ImportNode(clone, true));
                            }
                        }
                    }
                }

                if (mergeResult != null)
                    mergeResult.Save(mergedFilePath);
            }
            catch (Exception e)
            {
                // Any failure here is rethrown as a BuildException naming the merged output.
                throw new BuildException("Failed generating user file for '" + Output + "'!\n" + e.ToString());
            }
        }

        /// <summary>
        /// Writes one ProjectConfigurations ItemGroup holding each distinct configuration once
        /// across all inputs, and returns each input's own list of Include values, e.g.
        /// ["Debug|Win32", "Release|Win32"], duplicates included.
        /// </summary>
        protected List<List<String>> MergeItemGroup_ProjectConfigurations(List<XmlDocument> xmlDocList, XmlTextWriter writer)
        {
            writer.WriteStartElement("ItemGroup");
            writer.WriteAttributeString("Label", "ProjectConfigurations");

            List<List<String>> project_configs = new List<List<String>>();

            for (int c = 0; c < xmlDocList.Count; c++)
            {
                XmlNodeList nodes = GetFilteredNodes("ItemGroup", "[@Label='ProjectConfigurations']/msb:ProjectConfiguration", xmlDocList[c]);
                List<String> configs = new List<string>();
                project_configs.Add(configs);

                foreach (XmlNode node in nodes)
                {
                    XmlAttribute include_att = node.Attributes["Include"];
                    if (include_att != null)
                        configs.Add(include_att.Value);

                    // Items with no Include are neither listed nor written.
                    if (include_att != null && !processedConfigs.ContainsKey(include_att.Value))
                    {
                        WriteItem(writer, node);
                        processedConfigs.Add(include_att.Value, true);
                    }
                }
            }

            writer.WriteEndElement();

            return project_configs;
        }

        /// <summary>
        /// Copies every child of the input's ProjectReferences groups into the shared ItemGroup
        /// opened by ExecuteTask, conditioned on that input's configurations, after rewriting each
        /// ProjectReference Include in place.
        /// </summary>
        protected void MergeProjectReferences(XmlTextWriter writer, XmlDocument doc, string condition, Dictionary<String, bool> processedReferences)
        {
            String output_dir = Path.GetDirectoryName(Output);

            string dir = System.IO.Path.GetDirectoryName(UriFactory.CreateUri(doc.BaseURI).LocalPath);

            XmlNodeList nodes = GetFilteredNodes("ItemGroup", "[@Label='ProjectReferences']", doc);
            foreach (XmlNode node in nodes)
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    XmlAttribute includeAtt = child.Attributes["Include"];
                    if (child.Name == "ProjectReference" && includeAtt != null && !String.IsNullOrEmpty(includeAtt.Value))
                    {
                        // The extension is taken before the path is resolved; it picks out
                        // .vcxproj references for the lookup below.
                        String file = NantToVSTools.TrimBlanks(includeAtt.Value);

                        String ext = Path.GetExtension(file);
                            
                        if (!Path.IsPathRooted(file))
                        {
                            file = Path.GetFullPath(Normalize(Path.Combine(dir, file)));
                        }

                        // Only paths on the same root as the output directory are made relative; a
                        // reference on another drive keeps its absolute path.
                        if (Path.GetPathRoot(file) == Path.GetPathRoot(output_dir))
                        {
                            //Handle slngenerator mode file path lookup, for test projects. 
                            if (Project.Properties.Contains("package." + Project.Properties["package.name"] + ".slngeneratormode") && ext == ".vcxproj")
                            {
                                String topfolder = Path.GetDirectoryName(file);
                                String fname = Path.GetFileName(topfolder);
                                if (fname == "tool" || fname == "test" || fname == "example")
                                {
                                    // Example: C:\a\b\c\test\foo.vcxproj becomes C:\a\foo.vcxproj
                                    // (up three levels); the else branch turns
                                    // C:\a\b\c\d\foo.vcxproj into C:\a\b\foo.vcxproj (up two).
                                    file = Path.GetFullPath(Normalize(Path.GetDirectoryName(file) + "\\..\\..\\..\\" + Path.GetFileName(file)));
                                }
                                else
                                {
                                    file = Path.GetFullPath(Normalize(Path.GetDirectoryName(file) + "\\..\\..\\" + Path.GetFileName(file)));
                                }
                            }

                            file = NantToVSTools.GetRelativeFileName(file, output_dir);
                        }
                        // The rewritten value is stored in the source document; WriteItem then
                        // copies it unchanged because ProjectReference is in customIncludeTags.
                        includeAtt.Value = file;
                    }

                    // Every child is written whether or not it has an Include. Children are not
                    // de-duplicated against processedReferences.
                    WriteItem(writer, child, condition);
                }
            }
        }


        /// <summary>
        /// Emits the props part of the project in MSBuild's evaluation order:
        /// Microsoft.Cpp.Default.props, every input's Configuration groups, Microsoft.Cpp.props,
        /// then every input's ExtensionSettings and PropertySheets. Configuration properties have
        /// to come before Microsoft.Cpp.props, which reads them.
        /// </summary>
        protected string[] MergeImportPropsAndConfigurations(List<XmlDocument> xmlDocList, XmlTextWriter writer, List<List<string>> projectConfigs)
        {
            string[] config_conditions = new string[xmlDocList.Count];

            ImportProject(writer, @"$(VCTargetsPath)\Microsoft.Cpp.Default.props");

            for (int c = 0; c < xmlDocList.Count; c++)
            {
                // Conditions are filled here and returned, so every later step that indexes
                // config_conditions depends on this method having run.
                string condition = config_conditions[c] = ComputeConfigCondition(projectConfigs[c]);

                XmlNodeList nodes = GetFilteredNodes("PropertyGroup", "[@Label='Configuration']", xmlDocList[c]);
                foreach (XmlNode node in nodes)
                {
                    WriteItem(writer, node, condition);
                }
            }

            ImportProject(writer, @"$(VCTargetsPath)\Microsoft.Cpp.props");

            for (int c = 0; c < xmlDocList.Count; c++)
            {
                XmlNodeList nodes = GetFilteredNodes("ImportGroup", "[@Label='ExtensionSettings']", xmlDocList[c]);
                foreach (XmlNode node in nodes)
                {
                    WriteItem(writer, node, config_conditions[c]);
                }
            }

            // Runs after the ExtensionSettings loop, so all inputs' ExtensionSettings are written
            // before any PropertySheets.
            for (int c = 0; c < xmlDocList.Count; c++)
            {
                XmlNodeList nodes = GetFilteredNodes("ImportGroup", "[@Label='PropertySheets']", xmlDocList[c]);
                foreach (XmlNode node in nodes)
                {
                    WriteItem(writer, node, config_conditions[c]);
                }
            }

            return config_conditions;
        }


        /// <summary>
        /// Microsoft.Cpp.targets is imported once, followed by each input's ExtensionTargets
        /// conditioned on that input's configurations.
        /// </summary>
        protected void MergeImportTargets(List<XmlDocument> xmlDocList, XmlTextWriter writer, string[] config_conditions)
        {
            ImportProject(writer, @"$(VCTargetsPath)\Microsoft.Cpp.targets");

            for (int c = 0; c < xmlDocList.Count; c++)
            {
                XmlNodeList nodes = GetFilteredNodes("ImportGroup", "[@Label='ExtensionTargets']", xmlDocList[c]);
                foreach (XmlNode node in nodes)
                {
                    WriteItem(writer, node, config_conditions[c]);
                }
            }
        }

        /// <summary>
        /// Builds the Globals group starting from the first input's properties. A later input drops
        /// a key when it holds a different value for it; keys a later input lacks are kept.
        /// ProjectGuid is always replaced, and SccLocalPath is recomputed when every input has one.
        /// </summary>
        protected void MergePropertyGroup_Globals(List<XmlDocument> xmlDocList, XmlTextWriter writer)
        {
            Dictionary<string, string> globalProperties = GetProperties("PropertyGroup", "[@Label='Globals']/*", xmlDocList[0]);

            string[] common_base_folder = new string[xmlDocList.Count];

            bool matching_sccLocalPath = globalProperties.ContainsKey("SccLocalPath");
            
            if (matching_sccLocalPath)
            {
                // SccLocalPath is resolved against the project file's directory to an absolute
                // folder, so folders from different inputs can be compared.
                common_base_folder[0] = Path.GetFullPath(Normalize(Path.Combine(Path.GetDirectoryName(UriFactory.CreateUri(xmlDocList[0].BaseURI).LocalPath), globalProperties["SccLocalPath"])));
            }

            for (int c = 1; c < xmlDocList.Count; c++)
            {
                Dictionary<String, String> tempProperties = GetProperties("PropertyGroup", "[@Label='Globals']/*", xmlDocList[c]);

                if (matching_sccLocalPath)
                { 
                    if (!tempProperties.ContainsKey("SccLocalPath"))
                        matching_sccLocalPath = false;

                    if (matching_sccLocalPath)
                        common_base_folder[c] = Path.GetFullPath(Normalize(Path.Combine(Path.GetDirectoryName(UriFactory.CreateUri(xmlDocList[c].BaseURI).LocalPath), tempProperties["SccLocalPath"])));
                }

                List<String> remove = new List<string>();
                string tempValue;
                foreach (KeyValuePair<string, string> pair in globalProperties)
                {
                    // Example: first input TargetName=a, second TargetName=b, so TargetName is
                    // removed; if the second input has no TargetName, it stays "a".
                    if (tempProperties.TryGetValue(pair.Key, out tempValue) && pair.Value != tempValue)
                        remove.Add(pair.Key);
                }

                foreach (string removeKey in remove)
                    globalProperties.Remove(removeKey);

            }

            // The GUID is derived from OutputName, so the same merged name gives the same
            // ProjectGuid on every run.
            globalProperties["ProjectGuid"] = NantToVSTools.MakeGUIDfromString(OutputName);

            if (matching_sccLocalPath)
            {
                string common_base_folder_abs = CalculateCommonBaseFolder(common_base_folder);

                string common_base_folder_rel = NantToVSTools.GetRelativeFileName(common_base_folder_abs, Path.GetDirectoryName(Output));

                // Stored relative to the output directory, without a trailing backslash.
                globalProperties["SccLocalPath"] = common_base_folder_rel.TrimEnd('\\');
            }

            writer.WriteStartElement("PropertyGroup");
            writer.WriteAttributeString("Label", "Globals");

            foreach (KeyValuePair<String, String> pair in globalProperties)
            {
                writer.WriteElementString(pair.Key, pair.Value);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Joins one clause per configuration with " Or "; ["Debug|Win32","Release|Win32"] gives
        /// "'$(Configuration)|$(Platform)'=='Debug|Win32' Or
        /// '$(Configuration)|$(Platform)'=='Release|Win32'". An empty list gives "", which
        /// WriteItem treats as no condition.
        /// </summary>
        protected string ComputeConfigCondition(List<String> configs)
        {
            StringBuilder condition = new StringBuilder();
            foreach (string config in configs)
            {
                if (condition.Length > 0)
                    condition.Append(" Or ");
                condition.AppendFormat("'$(Configuration)|$(Platform)'=='{0}'", config);
            }
            return condition.ToString();
        }

        protected Dictionary<string, string> GetProperties(string groupName, string condition, XmlDocument xmlDoc)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            XmlNodeList nodes = GetFilteredNodes(groupName, condition, xmlDoc);
            foreach (XmlNode node in nodes)
            {
                // Dictionary.Add throws on a duplicate element name, so a group repeating a
                // property fails here.
                properties.Add(node.Name, node.InnerText);
            }
            return properties;
        }

        protected void WriteItem(XmlTextWriter writer, XmlNode item)
        {
            WriteItem(writer, item, null);
        }

        /// <summary>
        /// Recursively copies an element with its attributes, child elements and text. Other node
        /// types, such as comments and CDATA, are not written. The condition is applied only to
        /// this node; children are written without one.
        /// </summary>
        protected void WriteItem(XmlTextWriter writer, XmlNode item, string condition)
        {
            if (item == null)
                return;

            if (item.NodeType == XmlNodeType.Element)
            {
                writer.WriteStartElement(item.Name);
                foreach (XmlAttribute att in item.Attributes)
                {
                    // Only Include is rewritten, and only on elements not in customIncludeTags.
                    if (att.Name == "Include" && !customIncludeTags.ContainsKey(item.Name))
                    {
                        if (att.Value != null && !att.Value.StartsWith("$("))
                        {
                            String attVal = att.Value;
                            // A bare name such as "a.cpp" has no separator and is copied as it is;
                            // only values with a directory part are resolved and made relative.
                            if (Normalize(attVal).IndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) > -1)
                            {
                                if (!Path.IsPathRooted(attVal))
                                {
                                    // Relative paths are resolved against the directory of the
                                    // document the node was loaded from, not the output directory.
                                    attVal = Path.GetFullPath(Normalize(Path.Combine(Path.GetDirectoryName(UriFactory.CreateUri(item.BaseURI).LocalPath), att.Value)));
                                }

                                attVal = NantToVSTools.GetRelativeFileName(attVal, Path.GetDirectoryName(Output));
                            }
                            // The rewritten value is stored back into the source node before it is
                            // written.
                            att.Value = attVal;
                        }
                        else if (att.Value != null && att.Value.StartsWith("$(ProjectDir)"))
                        {
                            String attVal = att.Value;
                            // $(ProjectDir) refers to the source project's folder, so it is
                            // replaced by that folder before the path is made relative to the
                            // merged project's location.
                            attVal = attVal.Replace("$(ProjectDir)",Normalize(Path.GetDirectoryName(UriFactory.CreateUri(item.BaseURI).LocalPath) + Path.DirectorySeparatorChar));
                            attVal = NantToVSTools.GetRelativeFileName(attVal, Path.GetDirectoryName(Output));
                            att.Value = attVal;
                        }
                    }
                    writer.WriteAttributeString(att.Name, att.Value);
                }

                // The condition is added only to elements without a Condition of their own; an
                // existing Condition was already copied by the attribute loop and is left as it
                // is.
                if (!String.IsNullOrEmpty(condition) && item.Attributes["Condition"] == null)
                {
                    if (item.Attributes["Condition"] != null && !String.IsNullOrEmpty(item.Attributes["Condition"].Value))
                        writer.WriteAttributeString("Condition", String.Concat("(", condition, ") And (", item.Attributes["Condition"].Value, ")"));
                    else
                        writer.WriteAttributeString("Condition", condition);
                }

                foreach (XmlNode child in item.ChildNodes)
                    WriteItem(writer, child);

                writer.WriteEndElement();
            }
            else if (item.NodeType == XmlNodeType.Text)
            {
                writer.WriteValue(item.InnerText);
            }
        }

        protected XmlNodeList GetFilteredNodes(string groupName, string condition, XmlDocument xmlDoc)
        {
            // Example: ("ItemGroup", "[@Label='MyFiles']/msb:*") gives
            // "/msb:Project/msb:ItemGroup[@Label='MyFiles']/msb:*".
            string filterPath = String.Format("/msb:Project/msb:{0}{1}", groupName, condition);
            return GetFilteredNodes(xmlDoc, filterPath);
        }

        private void ImportProject(XmlTextWriter writer, string project)
        {
            ImportProject(writer, project, null, null);
        }

        private void ImportProject(XmlTextWriter writer, string project, string condition)
        {
            ImportProject(writer, project, condition, null);
        }

        /// <summary>
        /// Writes a self-closing Import element; empty condition and label are omitted.
        /// </summary>
        private void ImportProject(XmlTextWriter writer, string project, string condition, string label)
        {
            writer.WriteStartElement("Import");
            writer.WriteAttributeString("Project", project);
            if (!String.IsNullOrEmpty(condition))
                writer.WriteAttributeString("Condition", condition);
            if (!String.IsNullOrEmpty(label))
                writer.WriteAttributeString("Label", label);
            writer.WriteEndElement();
        }


        protected XmlNodeList GetFilteredNodes(XmlDocument xmlDoc, string xpathFilter)
        {
            // Elements outside the MSBuild 2003 namespace don't match the "msb:" steps, so the
            // query returns no nodes for them.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("msb", "http://schemas.microsoft.com/developer/msbuild/2003");

            return xmlDoc.DocumentElement.SelectNodes(xpathFilter, nsmgr);
        }

        /// <summary>
        /// Opens a UTF-8 writer and starts the Project root in the MSBuild namespace; the caller
        /// must end that root element. Used for both the .vcxproj and .filters outputs.
        /// </summary>
        protected XmlTextWriter CreateXmlWriter(String path)
        {

            XmlTextWriter writer = null;
            int attempt = 1;
            // Up to four attempts: attempt runs 1 to 4 and the loop stops when it reaches 5. A
            // failed attempt waits one second, including the last.
            do
            {
                try
                {
                    writer = new XmlTextWriter(path, Encoding.UTF8);

                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(1000);
                    Log.WriteLine("{0} failed ... retry #{1}", LogPrefix, attempt);
                }
                attempt += 1;
            }
            while (writer == null && attempt < 5);

            if (writer == null)
                throw new BuildException("ERROR: Cannot create '" + path + "'.  Giving up.");

            writer.Formatting = Formatting.Indented;
            writer.IndentChar = ' ';
            writer.Indentation = 2;
            writer.WriteStartDocument();
            writer.WriteStartElement("Project", "http://schemas.microsoft.com/developer/msbuild/2003");
            writer.WriteAttributeString("ToolsVersion", "4.0");

            return writer;
        }
        /// <summary>
        /// Merge state for one distinct source file in MergeItemGroup_MyFiles.
        /// </summary>
        internal class FileEntry
        {
            /// <summary>
            /// Absolute path, or the value as written when it starts with "$(".
            /// </summary>
            internal string file;

            internal string tool;

            /// <summary>
            /// Every source node that listed the file, each with its input's condition.
            /// </summary>
            internal List<NodeEntry> conditioned_nodes = new List<NodeEntry>();
            
            /// <summary>
            /// One slot per input, in input order; true means that input's configurations exclude
            /// the file.
            /// </summary>
            internal bool[] excluded_configs;
            
            /// <summary>
            /// Number of inputs whose configurations build the file.
            /// </summary>
            internal int num_included_configs;

            protected internal class NodeEntry
            {
                internal string condition;

                internal XmlNode node;
            }
        }
    }
}
