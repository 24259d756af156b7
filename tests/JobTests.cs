/*
 * Each test runs one build task end to end inside a Sandbox folder. It writes the input project or
 * solution files, runs a build body that sets properties and calls the task, then reads the output
 * back and checks fragments of its text. The Packages prefix supplies the package name and the
 * builddir properties that slnmaker needs for each named package. The Sln helper builds the format
 * 9.00 solutions that the merge tests feed to mergesln. Each Sandbox is disposed at the end of its
 * test, so every test starts from an empty folder.
 */
using System.IO;
using System.Text.RegularExpressions;

using DRASANEX.nantToVSTools;
using Xunit;

namespace nantToVSTools.Tests
{
    /// <summary>One test a job, each a build file run through the stand-in host.</summary>
    public class JobTests
    {
        /// <summary>
        /// Three fixed project GUIDs that differ only in their last character, so each asserted
        /// line can be traced back to one input project file.
        /// </summary>
        public const string GuidA = "3F2504E0-4F89-11D3-9A0C-0305E82C330A";
        public const string GuidB = "3F2504E0-4F89-11D3-9A0C-0305E82C330B";
        public const string GuidC = "3F2504E0-4F89-11D3-9A0C-0305E82C330C";
        /// <summary>
        /// Gives pkgA the builddir pkgA and pkgB the builddir pkgB, and the project files are
        /// written under those folders: for example, pkgB's csproj goes to pkgB/pkgB/pkgB.csproj.
        /// </summary>
        public const string Packages = "<property name='package.name' value='app'/>" +
            "<property name='package.pkgA.builddir' value='pkgA'/><property name='package.pkgB.builddir' value='pkgB'/>";

        [Fact]
        public void SlnMakerWritesBothPackagesProjectsWithDependencyConfigurationsAndFolder()
        {
            using (Sandbox box = new Sandbox())
            {
                // The vcproj carries two configurations and the csproj one, and all three are
                // expected in the solution's configuration sections below.
                box.Write("pkgA/pkgA.vcproj", Sandbox.Vcproj(GuidA, "Debug|Win32", "Release|Win32"));
                box.Write("pkgB/pkgB/pkgB.csproj", Sandbox.Csproj(GuidB, "Debug|AnyCPU"));
                // pkgA depends on pkgB as a csproj, and the solution folder Libs is set to hold
                // pkgB. The output lands in build/all.sln, one level below the sandbox root, so
                // every project path is expected to begin with ..\.
                box.Run(Packages + "<property name='slnmaker.solutionfolders' value='Libs'/>" +
                    "<property name='slnmaker.solutionfolders.Libs.packages' value='pkgB'/>" +
                    "<slnmaker output='build/all.sln'><project name='pkgA'><depends name='pkgB' type='csproj'/></project></slnmaker>");

                string sln = box.Read("build/all.sln");
                Assert.StartsWith("Microsoft Visual Studio Solution File, Format Version 9.00\n", sln);
                // The dependency on pkgB shows up as a ProjectDependencies section inside pkgA's
                // entry, with pkgB's GUID on both sides of the equals sign.
                Assert.Contains("Project(\"{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}\") = \"pkgA\", \"..\\pkgA\\pkgA.vcproj\", \"{" + GuidA + "}\"\n" +
                    "\tProjectSection(ProjectDependencies) = postProject\n\t\t{" + GuidB + "} = {" + GuidB + "}\n", sln);
                Assert.Contains("Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"pkgB\", \"..\\pkgB\\pkgB\\pkgB.csproj\", \"{" + GuidB + "}\"", sln);
                Assert.Contains("\t\tRelease|Win32 = Release|Win32\n", sln);
                // The csproj's AnyCPU platform is expected to be written as Any CPU, with a space,
                // in both the solution and the project configuration lines.
                Assert.Contains("\t\tDebug|Any CPU = Debug|Any CPU\n", sln);
                Assert.Contains("{" + GuidA + "}.Release|Win32.Build.0 = Release|Win32\n", sln);
                Assert.Contains("{" + GuidB + "}.Debug|Any CPU.Build.0 = Debug|Any CPU\n", sln);
                // The folder's GUID comes from its name through MakeGUIDfromString, so the test
                // computes the same value. It is used without added braces, so the result is
                // expected to carry its own, and the nesting line below maps pkgB's GUID to it.
                string libs = NantToVSTools.MakeGUIDfromString("Libs");
                Assert.Contains("Project(\"{2150E333-8FDC-42A3-9474-1A3956D46DE8}\") = \"Libs\", \"Libs\", \"" + libs + "\"", sln);
                Assert.Contains("\t\t{" + GuidB + "} = " + libs + "\n", sln);
            }
        }

        [Fact]
        public void NantToFsprojListsSourcesReferencesAndTheConfiguration()
        {
            using (Sandbox box = new Sandbox())
            {
                // A.fsi and A.fs are matched by the two includes patterns, and each source file
                // must become a Compile item holding its absolute path under the sandbox.
                box.Write("src/A.fsi", "module A");
                box.Write("src/A.fs", "module A");
                box.Write("src/B.fs", "module B");
                // An empty file is enough here, since only the reference's name and hint path are
                // checked.
                box.Write("lib/Other.dll", "");
                // With output out/bin/App.exe and projroot out, the project file is expected at
                // out/App.fsproj, named after the output, and its OutputPath is bin, the output
                // folder taken relative to projroot.
                box.Run("<property name='package.name' value='app'/><property name='config' value='Debug'/>" +
                    "<nanttofsproj output='out/bin/App.exe' target='exe' projroot='out' debug='true' define='ONE;TWO'>" +
                    "<sources basedir='src'><includes name='*.fsi'/><includes name='*.fs'/></sources>" +
                    "<references><includes name='lib/Other.dll'/></references>" +
                    "<projectreferences><option name='Lib pkgB' value='../pkgB/Lib.fsproj'/></projectreferences></nanttofsproj>");

                string fsproj = box.Read("out/App.fsproj");
                Assert.Contains("<Compile Include=\"" + Path.Combine(box.Dir, "src", "A.fsi") + "\">", fsproj);
                Assert.Contains("<Compile Include=\"" + Path.Combine(box.Dir, "src", "A.fs") + "\">", fsproj);
                Assert.Contains("<Compile Include=\"" + Path.Combine(box.Dir, "src", "B.fs") + "\">", fsproj);
                Assert.Contains("<Reference Include=\"Other\">\n      <Name>Other</Name>\n      <HintPath>" + Path.Combine(box.Dir, "lib", "Other.dll") + "</HintPath>", fsproj);
                // The option name 'Lib pkgB' yields the reference name Lib and a GUID made from
                // that name, while the include path is expected in lower case.
                Assert.Contains("<ProjectReference Include=\"../pkgb/lib.fsproj\">\n      <Project>" + NantToVSTools.MakeGUIDfromString("Lib") + "</Project>\n      <Name>Lib</Name>", fsproj);
                // debug='true' together with config Debug gives TRACE;DEBUG followed by the define
                // list ONE;TWO, with every constant ending in a semicolon.
                Assert.Contains("<PropertyGroup Condition=\" '$(Configuration)|$(Platform)' == 'Debug|AnyCPU' \">\n    <DefineConstants>TRACE;DEBUG;ONE;TWO;</DefineConstants>", fsproj);
                Assert.Contains("<OutputPath>bin</OutputPath>", fsproj);
            }
        }

        [Fact]
        public void MergeMyVcprojMSBuildMergesConfigurationsFilesAndFilters()
        {
            using (Sandbox box = new Sandbox())
            {
                // Two builds of the same library: debug has only a.cpp, and release has a.cpp and
                // b.cpp. So b.cpp must come out excluded from build in the Debug configuration.
                box.WriteVcxproj("debug/lib.vcxproj", "Debug|Win32", "..\\src\\a.cpp");
                // Puts a comment before every ItemGroup in both debug files, so the two inputs
                // differ in nodes as well as content. The assertions below still expect a single
                // filter and a single a.cpp entry.
                foreach (string file in new string[] { "debug/lib.vcxproj", "debug/lib.vcxproj.filters" })
                    box.Write(file, box.Read(file).Replace("<ItemGroup", "<!-- Debug only --><ItemGroup"));
                box.WriteVcxproj("release/lib.vcxproj", "Release|Win32", "..\\src\\a.cpp", "..\\src\\b.cpp");
                box.Run("<property name='package.builddir' value='out'/>" +
                    "<mergemyvcproj_msbuild><inputs><includes name='*/lib.vcxproj'/></inputs></mergemyvcproj_msbuild>");

                string vcxproj = box.Read("out/lib.vcxproj");
                Assert.Contains("<ProjectConfiguration Include=\"Debug|Win32\" />", vcxproj);
                Assert.Contains("<ProjectConfiguration Include=\"Release|Win32\" />", vcxproj);
                // Source paths are expected with forward slashes in the output, even though the
                // inputs use backslashes.
                Assert.Contains("<ClCompile Include=\"../src/a.cpp\" />", vcxproj);
                Assert.Contains("<ClCompile Include=\"../src/b.cpp\">\n      <ExcludedFromBuild Condition=\"'$(Configuration)|$(Platform)'=='Debug|Win32'\">true</ExcludedFromBuild>\n    </ClCompile>", vcxproj);

                string filters = box.Read("out/lib.vcxproj.filters");
                // Both inputs define the Source Files filter and the a.cpp entry, but each must
                // appear exactly once after the merge.
                Assert.Single(Regex.Matches(filters, "<Filter Include=\"Source Files\" />"));
                Assert.Single(Regex.Matches(filters, "<ClCompile Include=\"../src/a.cpp\">"));
                Assert.Contains("<ClCompile Include=\"../src/b.cpp\">", filters);
            }
        }

        /// <summary>
        /// GUIDs for the merge tests. Libs is a solution folder that nests Shared in the first
        /// input solution.
        /// </summary>
        public const string Shared = "3F2504E0-4F89-11D3-9A0C-0305E82C3350";
        public const string App1 = "3F2504E0-4F89-11D3-9A0C-0305E82C3351";
        public const string App2 = "3F2504E0-4F89-11D3-9A0C-0305E82C3352";
        public const string Libs = "3F2504E0-4F89-11D3-9A0C-0305E82C3353";

        /// <summary>A format 9.00 solution of the given projects ("name guid dependency?") in one configuration.</summary>
        public static string Sln(string config, string sharedConfig, string extraSections, params string[] projects)
        {
            string text = "Microsoft Visual Studio Solution File, Format Version 9.00\n# Visual Studio 2005\n", configs = "";
            foreach (string project in projects)
            {
                // Each project spec is split on spaces into a name, a GUID and an optional GUID it
                // depends on. For example, "App1 {App1} {Shared}" adds a dependency section on
                // Shared to App1's entry.
                string[] parts = project.Split(' ');
                text += "Project(\"{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}\") = \"" + parts[0] + "\", \"..\\" + parts[0] + "\\" + parts[0] + ".vcproj\", \"{" + parts[1] + "}\"\n";
                if (parts.Length > 2)
                    text += "\tProjectSection(ProjectDependencies) = postProject\n\t\t{" + parts[2] + "} = {" + parts[2] + "}\n\tEndProjectSection\n";
                text += "EndProject\n";
                // Only the project named Shared can map to a different configuration, which lets a
                // test make two solutions disagree on Shared's active configuration.
                string mapped = parts[0] == "Shared" ? sharedConfig : config;
                configs += "\t\t{" + parts[1] + "}." + config + ".ActiveCfg = " + mapped + "\n\t\t{" + parts[1] + "}." + config + ".Build.0 = " + mapped + "\n";
            }
            // extraSections goes between the last EndProject and Global, which is where the merge
            // test adds a solution folder project.
            return text + extraSections + "Global\n\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\n\t\t" + config + " = " + config + "\n\tEndGlobalSection\n" +
                "\tGlobalSection(ProjectConfigurationPlatforms) = postSolution\n" + configs + "\tEndGlobalSection\n" +
                "\tGlobalSection(SolutionProperties) = preSolution\n\t\tHideSolutionNode = FALSE\n\tEndGlobalSection\nEndGlobal\n";
        }

        [Fact]
        public void MergeSlnListsEachProjectOnceWithDependencyConfigurationsFolderAndStartupFirst()
        {
            using (Sandbox box = new Sandbox())
            {
                // The first solution holds Shared, App1 depending on Shared, and a Libs folder.
                // The Replace strips only the final EndGlobal line, so a NestedProjects section
                // placing Shared in Libs can be appended before a new EndGlobal.
                box.Write("one/one.sln", Sln("Debug|Win32", "Debug|Win32",
                    "Project(\"{2150E333-8FDC-42A3-9474-1A3956D46DE8}\") = \"Libs\", \"Libs\", \"{" + Libs + "}\"\nEndProject\n",
                    "Shared " + Shared, "App1 " + App1 + " " + Shared).Replace("EndGlobal\n",
                    "") + "\tGlobalSection(NestedProjects) = preSolution\n\t\t{" + Shared + "} = {" + Libs + "}\n\tEndGlobalSection\nEndGlobal\n");
                // The second solution repeats Shared in Release and adds App2, so Shared must
                // appear once in the merged output with both configurations mapped.
                box.Write("two/two.sln", Sln("Release|Win32", "Release|Win32", "", "Shared " + Shared, "App2 " + App2));
                // startupproject='App2' is expected to put App2 first in the merged file, directly
                // after the two header lines.
                box.Run("<mergesln output='all/all.sln' startupproject='App2'><solutions><includes name='one/one.sln'/><includes name='two/two.sln'/></solutions></mergesln>");

                string sln = box.Read("all/all.sln");
                Assert.StartsWith("Microsoft Visual Studio Solution File, Format Version 9.00\n# Visual Studio 2005\n" +
                    "Project(\"{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}\") = \"App2\", \"..\\App2\\App2.vcproj\", \"{" + App2 + "}\"", sln);
                // Each backslash is doubled once for C# and once for the regex, so the pattern
                // matches one literal backslash. Assert.Single then checks that Shared's entry
                // occurs once.
                Assert.Single(Regex.Matches(sln, "= \"Shared\", \"..\\\\Shared\\\\Shared.vcproj\""));
                Assert.Contains("= \"App1\", \"..\\App1\\App1.vcproj\", \"{" + App1 + "}\"\n\tProjectSection(ProjectDependencies) = postProject\n\t\t{" + Shared + "} = {" + Shared + "}\n", sln);
                // Solution configurations are expected in input order: Debug from the first
                // solution, then Release from the second.
                Assert.Contains("\t\tDebug|Win32 = Debug|Win32\n\t\tRelease|Win32 = Release|Win32\n", sln);
                Assert.Contains("{" + Shared + "}.Release|Win32.Build.0 = Release|Win32\n", sln);
                Assert.Contains("Project(\"{2150E333-8FDC-42A3-9474-1A3956D46DE8}\") = \"Libs\", \"Libs\", \"{" + Libs + "}\"", sln);
                Assert.Contains("GlobalSection(NestedProjects) = preSolution\n\t\t{" + Shared + "} = {" + Libs + "}\n", sln);
            }
        }
    }
}
