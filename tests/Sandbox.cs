/*
 * Gives each test a fresh temporary folder. Write places text files under it and creates their
 * folders, and Read returns file text with \r\n turned into \n. Run writes a test.build whose
 * project element wraps the given body, then runs it with SlnMaker's assembly. The static Vcproj
 * and Csproj helpers and WriteVcxproj produce the small project files the tasks are fed, and
 * Dispose deletes the folder with everything the tasks wrote into it.
 */
using System;
using System.IO;

using DRASANEX.nantToVSTools;
using NAnt.Core;
using Xunit;

// The tasks share static tables (the solution-merge tables, the package map, portable mode).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace nantToVSTools.Tests
{
    /// <summary>
    /// A temp folder to write input files into and to run a build file in, through the stand-in host.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// Created when the Sandbox is constructed, under a fresh name beginning with nanttovs, so
        /// each Sandbox has its own folder.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("nanttovs").FullName;

        public string Write(string path, string text)
        {
            // path can hold forward slashes. The full path is returned, which is how Run finds the
            // build file it just wrote.
            string file = Path.Combine(Dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        public string Read(string path)
        {
            // Normalising line endings lets the assertions use \n on every platform.
            return File.ReadAllText(Path.Combine(Dir, path)).Replace("\r\n", "\n");
        }

        /// <summary>Runs the given elements as the body of a build file's &lt;project&gt;.</summary>
        public void Run(string body)
        {
            // Each call overwrites test.build, so one Sandbox can run several build bodies in
            // turn, as the rule tests do.
            Project.Run(Write("test.build", "<project>" + body + "</project>"), typeof(SlnMaker).Assembly);
        }

        public void Dispose()
        {
            // Recursive delete, so files the tasks wrote are removed along with the inputs.
            Directory.Delete(Dir, true);
        }

        public static string Vcproj(string guid, params string[] configs)
        {
            string text = "<VisualStudioProject ProjectType=\"Visual C++\" Version=\"8.00\" ProjectGUID=\"{" + guid + "}\"><Configurations>";
            foreach (string config in configs)
                text += "<Configuration Name=\"" + config + "\"/>";
            return text + "</Configurations></VisualStudioProject>";
        }

        public static string Csproj(string guid, params string[] configs)
        {
            string text = "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><PropertyGroup><ProjectGuid>{" + guid + "}</ProjectGuid></PropertyGroup>";
            // Each configuration becomes an empty PropertyGroup whose Condition names it, and the
            // tests expect the solution to list that configuration.
            foreach (string config in configs)
                text += "<PropertyGroup Condition=\" '$(Configuration)|$(Platform)' == '" + config + "' \"/>";
            return text + "</Project>";
        }

        /// <summary>A .vcxproj of one configuration with the given source files, and its .filters.</summary>
        public void WriteVcxproj(string path, string config, params string[] files)
        {
            // For every source file, an item goes into the project and an entry filed under Source
            // Files goes into the .filters file.
            string items = "", filters = "";
            foreach (string file in files)
            {
                items += "<ClCompile Include=\"" + file + "\"/>";
                filters += "<ClCompile Include=\"" + file + "\"><Filter>Source Files</Filter></ClCompile>";
            }
            // Every project written here gets the same fixed ProjectGuid, so merged outputs cannot
            // be told apart by their inputs' GUIDs.
            Write(path, "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">" +
                "<ItemGroup Label=\"ProjectConfigurations\"><ProjectConfiguration Include=\"" + config + "\"/></ItemGroup>" +
                "<PropertyGroup Label=\"Globals\"><ProjectGuid>{3F2504E0-4F89-11D3-9A0C-0305E82C3300}</ProjectGuid></PropertyGroup>" +
                "<ItemGroup Label=\"MyFiles\">" + items + "</ItemGroup></Project>");
            Write(path + ".filters", "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">" +
                "<ItemGroup><Filter Include=\"Source Files\"/></ItemGroup><ItemGroup>" + filters + "</ItemGroup></Project>");
        }
    }
}
