/*
 * Gathers, in static hashtables that every instance shares, what several parsed solutions
 * contribute, and writes it back in the .sln text form. Derived classes parse each input into
 * these tables and then write the merged file, so the tables hold one merge at a time. ResetTables
 * must run before the first input is parsed, since it also sets the final path that rebasing
 * reads. SortCollection keeps written lists such as dependencies out of hashtable order, and each
 * nested type formats one Project block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace DRASANEX.nantToVSTools
{
    /// <summary>
    /// Base of the solution-file parsers. The static tables collect what every parsed input gives
    /// to the one merged solution; ResetTables empties them before a merge.
    /// </summary>
    public abstract class ASolutionFile
    {
        /// <summary>
        /// The text is passed by ref, so a parsing step can replace the string the caller holds,
        /// not only read it.
        /// </summary>
        public delegate void ParsingFuncs(ref string fileString);
        public delegate void WritingFuncs(StreamWriter sw);

        protected string slnVersion;
        protected string slnPath;

        /// <summary>
        /// Read by GetRelativePathAgainstFinalSolutionPath; it stays null until ResetTables sets
        /// it, so every rebasing must come after that call.
        /// </summary>
        public static string finalSolutionFilePath;

        // project GUID (no braces) -> ProjectSection
        public static Hashtable slnProjList = new Hashtable();
        // folder GUID (no braces) -> SolutionFolderItem
        public static Hashtable solutionFolderItems = new Hashtable();
        // unique project name -> SccSettingSection
        public static Hashtable srcCodeControlList = new Hashtable();
        // "{child} = {parent}" lines
        public static Hashtable nestedProjects = new Hashtable();
        // child GUID -> List<string> of parent GUIDs
        public static Hashtable parentProjects = new Hashtable();
        public static Hashtable slnConfigList = new Hashtable();
        // "{guid}.config" -> project configuration
        public static Hashtable projConfigList = new Hashtable();
        public static Hashtable projConfigListNoBuild = new Hashtable();
        public static Hashtable projConfigListDeployable = new Hashtable();
        public static Hashtable projConfigListWithRwconfigVersion = new Hashtable();
        // CategoryFile as written -> its full path
        public static Hashtable unitTestSectionList = new Hashtable();

        public abstract void RegisterMemberFuncs();
        public abstract void WriteSolutionFile(string startupProjectName);
        public abstract ASolutionFile ParseSolutionFile();

        /// <summary>
        /// The tables are static and outlive one task, so without this call a second merge in the
        /// same process would also write the projects and settings of the first.
        /// </summary>
        public static void ResetTables(string finalSolutionPath)
        {
            finalSolutionFilePath = finalSolutionPath;
            // All eleven static tables are listed; a table added to the class but not here would
            // carry entries from one merge into the next.
            foreach (Hashtable table in new Hashtable[] { slnProjList, solutionFolderItems, srcCodeControlList, nestedProjects, parentProjects,
                slnConfigList, projConfigList, projConfigListNoBuild, projConfigListDeployable, projConfigListWithRwconfigVersion, unitTestSectionList })
            {
                table.Clear();
            }
        }

        /// <summary>
        /// Ordinal order compares character codes, not culture, so the written order is the same on
        /// every machine: "B" (66) sorts before "a" (97). The keys are copied first, so the source
        /// collection keeps its order.
        /// </summary>
        public static ArrayList SortCollection(ICollection keys)
        {
            ArrayList sorted = new ArrayList(keys);
            sorted.Sort(StringComparer.Ordinal);
            return sorted;
        }

        /// <summary>
        /// Builds a new table and leaves both inputs unchanged; on a duplicate key the first wins,
        /// so first {a:1} and second {a:2, b:3} give {a:1, b:3}.
        /// </summary>
        public static Hashtable CombineHashtable(Hashtable first, Hashtable second)
        {
            Hashtable combined = new Hashtable(first);
            foreach (DictionaryEntry entry in second)
            {
                if (!combined.Contains(entry.Key))
                {
                    combined.Add(entry.Key, entry.Value);
                }
            }
            return combined;
        }

        /// <summary>
        /// Rebases a path written relative to the solution slnPath ('\' separated, or doubled as in
        /// SourceCodeControl values) to the final solution's folder, '\' separated. A folder ends
        /// with '\'.
        /// </summary>
        public static string GetRelativePathAgainstFinalSolutionPath(string slnPath, string path, bool isFolder)
        {
            // GetRelativeFileName normalizes the separators and makes the path full.
            string solutionPath = Path.Combine(Path.GetDirectoryName(slnPath), path.Replace(@"\\", @"\"));
            // The result is turned back to '\' separators, the form the .sln lines use, whatever
            // the platform separator is.
            string relativePath = NantToVSTools.GetRelativeFileName(solutionPath, Path.GetDirectoryName(finalSolutionFilePath)).Replace(Path.DirectorySeparatorChar, '\\');
            // Only folders get the trailing '\': "..\lib" becomes "..\lib\", while a file path
            // comes back without one.
            if (isFolder && !relativePath.EndsWith(@"\"))
            {
                relativePath += @"\";
            }
            return relativePath;
        }

        /// <summary>
        /// A value type: reading one from slnProjList gives a copy, so a changed field is lost
        /// unless the struct is stored back, while its Hashtable fields are shared by every copy.
        /// </summary>
        public struct ProjectSection
        {
            public string projTypeGuid;
            public string projName;
            public string projVsProjLocation;
            public string projGuid;
            // dependency GUID (no braces) -> null
            public Hashtable projDepList;
            public bool buildableConfigsCompleted;
            // solution config -> project config, for the configurations that build the project
            public Hashtable activeBuildableConfigs;
            // " |config|" marks of the configurations inherited from a parent that maps them to themselves
            public string missedParentActiveBuildableConfigs;

            public void WriteProject(StreamWriter sw)
            {
                // GUIDs are held without braces and gain them here, since "{{{3}}}" writes a
                // brace, the value and a brace: projGuid ABC gives {ABC}. projDepList must be set,
                // even if empty.
                sw.WriteLine("Project(\"{{{0}}}\") = \"{1}\", \"{2}\", \"{{{3}}}\"", projTypeGuid, projName, projVsProjLocation, projGuid);
                if (projDepList.Count > 0)
                {
                    sw.WriteLine("\tProjectSection(ProjectDependencies) = postProject");
                    // Sorted so the dependency lines come out in the same order on each run; each
                    // names the GUID on both sides, as "{G} = {G}".
                    foreach (string depGuid in SortCollection(projDepList.Keys))
                    {
                        sw.WriteLine("\t\t{{{0}}} = {{{0}}}", depGuid);
                    }
                    sw.WriteLine("\tEndProjectSection");
                }
                sw.WriteLine("EndProject");
            }
        }

        public struct SccSettingSection
        {
            public string sccProjectUniqueName;
            public string sccProjectName;
            public string sccLocalPath;
            public string sccProvider;
            public string canCheckoutShared;
            public string sccProjectFilePathRelativizedFromConnection;

            public void WriteSccSettingSection(StreamWriter sw, string index, string slnVersion)
            {
                // Backslashes are doubled here, "a\b.vcproj" becoming "a\\b.vcproj", the reverse
                // of the undoubling in GetRelativePathAgainstFinalSolutionPath; none of the three
                // paths may be null.
                sw.WriteLine("\t\tSccProjectUniqueName{0} = {1}", index, sccProjectUniqueName.Replace(@"\", @"\\"));
                sw.WriteLine("\t\tSccProjectName{0} = {1}", index, sccProjectName);
                sw.WriteLine("\t\tSccLocalPath{0} = {1}", index, sccLocalPath.Replace(@"\", @"\\"));
                sw.WriteLine("\t\tSccProvider{0} = {1}", index, sccProvider);
                // CanCheckoutShared carries no index and is written only when it has a value.
                if (!String.IsNullOrEmpty(canCheckoutShared))
                {
                    sw.WriteLine("\t\tCanCheckoutShared = {0}", canCheckoutShared);
                }
                sw.WriteLine("\t\tSccProjectFilePathRelativizedFromConnection{0} = {1}", index, sccProjectFilePathRelativizedFromConnection.Replace(@"\", @"\\"));
            }
        }

        public class SolutionFolderItem
        {
            public string projGuid;
            public string name;
            public List<string> filePath = new List<string>();

            /// <summary>
            /// Adds the other item's files not yet listed, keeping the existing order, so [a, b]
            /// appended with [b, c] gives [a, b, c]; name and projGuid stay as they were.
            /// </summary>
            public void Append(SolutionFolderItem other)
            {
                foreach (string file in other.filePath)
                {
                    if (!filePath.Contains(file))
                    {
                        filePath.Add(file);
                    }
                }
            }

            /// <summary>
            /// A .vsmdi item is named after the final solution and a .testrunconfig by its file
            /// name, as WriteUnitTestSection copies them beside it.
            /// </summary>
            public void WriteProject(StreamWriter sw, string finalSolutionFilePath)
            {
                sw.WriteLine("Project(\"{{2150E333-8FDC-42A3-9474-1A3956D46DE8}}\") = \"{0}\", \"{0}\", \"{{{1}}}\"", name, projGuid);
                if (filePath.Count > 0)
                {
                    sw.WriteLine("\tProjectSection(SolutionItems) = postProject");
                    foreach (string file in filePath)
                    {
                        string item = file;
                        // The extension test is case-sensitive, so "x.VSMDI" is written as it
                        // stands; with "all.sln" as the final solution a .vsmdi item becomes
                        // all.vsmdi, and "tests\x.testrunconfig" becomes x.testrunconfig.
                        if (Path.GetExtension(file) == ".vsmdi")
                        {
                            item = Path.ChangeExtension(Path.GetFileName(finalSolutionFilePath), "vsmdi");
                        }
                        else if (Path.GetExtension(file) == ".testrunconfig")
                        {
                            item = Path.GetFileName(file);
                        }
                        sw.WriteLine("\t\t{0} = {0}", item);
                    }
                    sw.WriteLine("\tEndProjectSection");
                }
                sw.WriteLine("EndProject");
            }
        }
    }
}
