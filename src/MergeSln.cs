using System.IO;

using NAnt.Core;
using NAnt.Core.Attributes;
using NAnt.Core.Logging;

namespace DRASANEX.nantToVSTools
{
    /// <summary>
    /// Merges Visual Studio 2005-or-later solution files into one: each input is parsed, in order,
    /// into the shared tables of ASolutionFile, then the merged solution is written. The inputs
    /// must be in the solution format that slnmaker writes for package.nantToVSTools.vsversion.
    /// </summary>
    /// <example>
    /// <code>
    /// <![CDATA[
    /// <mergesln output="all.sln" startupproject="Game">
    ///     <solutions><includes name="*/*.sln"/></solutions>
    /// </mergesln>
    /// ]]>
    /// </code>
    /// </example>
    [TaskName("mergesln")]
    public class MergeSln : Task
    {
        private FileSet _solutions = new FileSet();

        [TaskAttribute("output", Required = true)]
        public string Output { get; set; }

        [FileSet("solutions", Required = true)]
        public FileSet Solutions
        {
            get { return _solutions; }
        }

        [TaskAttribute("startupproject", Required = false)]
        public string StartupProject { get; set; }

        [TaskAttribute("rwconfigversion", Required = false)]
        public string RwconfigVersion { get; set; } = "2";

        [TaskAttribute("vstomakefile", Required = false)]
        public string VsToMakeFile { get; set; }

        [TaskAttribute("vstomakeprofile", Required = false)]
        public string VsToMakeProfile { get; set; }

        [TaskAttribute("xgejobs", Required = false)]
        public int XgeJobs { get; set; } = 32;

        [TaskAttribute("xgemaxcpus", Required = false)]
        public int XgeMaxCpus { get; set; } = 40;

        [TaskAttribute("xgeargs", Required = false)]
        public string XgeArgs { get; set; } = "";

        protected override void ExecuteTask()
        {
            string output = Path.GetFullPath(Output);
            // slnmaker writes format 8.00 for 7.1, 9.00 for 8.0, and so on up to 12.00 for 11.0.
            string vsVersion = NantToVSTools.GetVisualStudioVersion(Project);
            string slnVersion = (int.Parse(vsVersion.Split('.')[0]) + 1) + ".00";

            Log.WriteLine("{0}Merging {1} solutions into '{2}'", LogPrefix, Solutions.FileItems.Count, output);

            Directory.CreateDirectory(Path.GetDirectoryName(output));
            ASolutionFile.ResetTables(output);
            foreach (FileItem item in Solutions.FileItems)
            {
                CreateSolutionFile(slnVersion, item.FileName).ParseSolutionFile();
            }
            CreateSolutionFile(slnVersion, output).WriteSolutionFile(StartupProject);
        }

        private SolutionFileVs05 CreateSolutionFile(string slnVersion, string path)
        {
            return new SolutionFileVs05(slnVersion, path, RwconfigVersion, VsToMakeFile, VsToMakeProfile, XgeJobs, XgeMaxCpus, XgeArgs);
        }
    }
}
