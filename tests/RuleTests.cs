/*
 * Checks the rules the tasks enforce and the paths they take on bad or partial input. Each test
 * runs build bodies in a Sandbox and either expects an exception whose message holds a given
 * phrase, or reads back the output and checks which projects, configurations and paths were
 * written. The last test calls the path helpers of NantToVSTools and ASolutionFile directly, and
 * resets the static portable setting it changes. Several tests reuse the GUID constants, the
 * Packages prefix and the Sln helper from JobTests.
 */
using System;
using System.IO;

using DRASANEX.nantToVSTools;
using NAnt.Core;
using Xunit;

namespace nantToVSTools.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Each case pairs a project list with a phrase that the error message must hold. pkgA's
        /// vcproj exists in every case, pkgB's project file is never written, and pkgX has no
        /// builddir property.
        /// </summary>
        [Theory]
        [InlineData("<project name='pkgA' path='pkgA/pkgA.vcproj'/>", "Cannot specify 'path' and 'name'")]
        [InlineData("<project name='pkgA'/><solution/>", "Invalid node(s) 'solution'")]
        [InlineData("<project name='pkgB'/>", "CSPROJ/VCPROJ file referenced in <slnmaker> is missing")]
        [InlineData("<project name='pkgA' failonmissing='maybe'/>", "Must be either 'true' or 'false'")]
        [InlineData("<project name='pkgA'><depends name='pkgX'/></project>", "Property 'package.pkgX.builddir' undefined.")]
        public void SlnMakerRefusesInvalidOrMissingProjects(string projects, string error)
        {
            using (Sandbox box = new Sandbox())
            {
                box.Write("pkgA/pkgA.vcproj", Sandbox.Vcproj(JobTests.GuidA, "Debug|Win32"));
                // Only a substring of the message is checked, so the surrounding wording can
                // change without breaking the test.
                BuildException e = Assert.Throws<BuildException>(() => box.Run(JobTests.Packages + "<slnmaker output='all.sln'>" + projects + "</slnmaker>"));
                Assert.Contains(error, e.Message);
            }
        }

        [Fact]
        public void SlnMakerLeavesOutProjectsThatAreSwitchedOffOrMissingWithoutFailOnMissing()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Write("pkgA/pkgA.vcproj", Sandbox.Vcproj(JobTests.GuidA, "Debug|Win32"));
                box.Write("pkgB/pkgB/pkgB.csproj", Sandbox.Csproj(JobTests.GuidB, "Debug|AnyCPU"));
                // pkgB's dependency is dropped because its if condition is false with lib set to
                // off. pkgC has no project file but failonmissing='false', and the pkgB project is
                // switched off by unless='true'. So the solution must name pkgA alone.
                box.Run(JobTests.Packages + "<property name='package.pkgC.builddir' value='pkgC'/><property name='lib' value='off'/><slnmaker output='all.sln'>" +
                    "<project name='pkgA'><depends name='pkgB' type='csproj' if='${lib} == on'/><depends name='pkgC' failonmissing='false'/></project>" +
                    "<project name='pkgB' type='csproj' unless='true'/></slnmaker>");

                string sln = box.Read("all.sln");
                // all.sln sits at the sandbox root, so pkgA's path has no leading ..\, and its
                // entry closes straight after the header line with no dependency section.
                Assert.Contains("= \"pkgA\", \"pkgA\\pkgA.vcproj\", \"{" + JobTests.GuidA + "}\"\nEndProject\n", sln);
                Assert.DoesNotContain("pkgB", sln);

                // A missing module gets no depends; a missing buildmodules dependency follows its own failonmissing.
                box.Write("pkgA/m1.vcproj", Sandbox.Vcproj(JobTests.GuidC, "Debug|Win32"));
                // Only pkgA.vcproj and m1.vcproj exist among the listed modules. m1 is expected to
                // carry pkgA's dependency on pkgB. pkgC's buildmodules name c1, which has no file,
                // and pkgB closes with no dependency section.
                box.Run(JobTests.Packages + "<property name='package.pkgC.builddir' value='pkgC'/><property name='package.pkgC.runtime.buildmodules' value='c1'/>" +
                    "<slnmaker output='modules.sln'><project name='pkgA' modules='pkgA m2 m1 m3' failonmissing='false'><depends name='pkgB' type='csproj'/></project>" +
                    "<project name='pkgB' type='csproj'><depends name='pkgC' failonmissing='false'/></project></slnmaker>");
                sln = box.Read("modules.sln");
                Assert.Contains("= \"m1\", \"pkgA\\m1.vcproj\", \"{" + JobTests.GuidC + "}\"\n\tProjectSection(ProjectDependencies) = postProject\n\t\t{" + JobTests.GuidB + "} = {" + JobTests.GuidB + "}\n", sln);
                Assert.Contains("= \"pkgB\", \"pkgB\\pkgB\\pkgB.csproj\", \"{" + JobTests.GuidB + "}\"\nEndProject\n", sln);
            }
        }

        [Fact]
        public void ProjectInfoReadsEachProjectFileFormat()
        {
            using (Sandbox box = new Sandbox())
            {
                // An old-style C# project with configurations named only Debug and Release. The
                // solution is expected to pair each of them with the platform .NET.
                box.Write("pkgA/pkgA/pkgA.csproj", "<VisualStudioProject><CSHARP ProjectGuid=\"{" + JobTests.GuidA + "}\"><Build><Settings>" +
                    "<Config Name=\"Debug\"/><Config Name=\"Release\"/></Settings></Build></CSHARP></VisualStudioProject>");
                box.Run(JobTests.Packages + "<slnmaker output='cs.sln'><project name='pkgA' type='csproj'/></slnmaker>");
                Assert.Contains("{" + JobTests.GuidA + "}.Release|.NET.Build.0 = Release|.NET\n", box.Read("cs.sln"));

                box.Write("pkgA/pkgA.vcxproj", "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><ItemGroup Label=\"ProjectConfigurations\">" +
                    "<ProjectConfiguration Include=\"Debug|x64\"/></ItemGroup><PropertyGroup Label=\"Globals\"><ProjectGuid>{" + JobTests.GuidA + "}</ProjectGuid>" +
                    "<SccLocalPath>..</SccLocalPath></PropertyGroup></Project>");
                // vsversion 10.0 is expected to raise the header to format 11.00 and Visual Studio
                // 2010. With perforce='true', source control lines such as SccLocalPath0 are
                // written.
                box.Run(JobTests.Packages + "<property name='package.nantToVSTools.vsversion' value='10.0'/>" +
                    "<slnmaker output='vcx.sln' perforce='true'><project name='pkgA'/></slnmaker>");
                string sln = box.Read("vcx.sln");
                Assert.StartsWith("Microsoft Visual Studio Solution File, Format Version 11.00\n# Visual Studio 2010\n", sln);
                Assert.Contains("{" + JobTests.GuidA + "}.Debug|x64.Build.0 = Debug|x64\n", sln);
                Assert.Contains("\t\tSccLocalPath0 = .\\\\\n", sln);

                // A vcproj root with no GUID must fail, and the message must give the file's full
                // path.
                box.Write("pkgA/pkgA.vcproj", "<VisualStudioProject/>");
                BuildException noGuid = Assert.Throws<BuildException>(() => box.Run(JobTests.Packages + "<slnmaker output='a.sln'><project name='pkgA'/></slnmaker>"));
                Assert.Contains("No project GUID found in '" + Path.Combine(box.Dir, "pkgA", "pkgA.vcproj") + "'", noGuid.Message);

                // This file is cut off before its closing tag, so it is not well-formed XML and
                // must fail on reading rather than on the GUID lookup.
                box.Write("pkgA/pkgA.vcproj", "<VisualStudioProject>");
                BuildException badXml = Assert.Throws<BuildException>(() => box.Run(JobTests.Packages + "<slnmaker output='a.sln'><project name='pkgA'/></slnmaker>"));
                Assert.Contains("Cannot read project file '" + Path.Combine(box.Dir, "pkgA", "pkgA.vcproj") + "'", badXml.Message);
            }
        }

        [Fact]
        public void NantToFsprojRefusesVisualStudio71AndUnreadableComReferences()
        {
            using (Sandbox box = new Sandbox())
            {
                // A minimal F# task whose only input is a COM reference to com.tlb. Each case
                // below changes one thing about it.
                string task = "<property name='package.name' value='app'/><property name='config' value='Debug'/>" +
                    "<nanttofsproj output='out/App.exe' target='exe' projroot='out'><comreferences><includes name='com.tlb'/></comreferences></nanttofsproj>";
                // With asis='true' and no com.tlb on disk, the task must report the file as not
                // found. This case runs before the file is written.
                BuildException missing = Assert.Throws<BuildException>(() => box.Run(task.Replace("'com.tlb'", "'com.tlb' asis='true'")));
                Assert.Contains("file 'com.tlb' not found", missing.Message);

                // A text file in place of a type library must fail while the interop assembly is
                // being generated.
                box.Write("com.tlb", "not a type library");
                BuildException unreadable = Assert.Throws<BuildException>(() => box.Run(task));
                Assert.Contains("Unable to generate interop assembly for COM reference", unreadable.Message);

                // With vsversion 7.1, Assert.Throws expects exactly SystemException rather than
                // BuildException, and the whole message is compared.
                SystemException vs71 = Assert.Throws<SystemException>(() => box.Run("<property name='package.nantToVSTools.vsversion' value='7.1'/>" + task));
                Assert.Equal("Cannot use VS 7.1 with FSharp compiles", vs71.Message);
            }
        }

        [Fact]
        public void MergeMyVcprojMSBuildNeedsOneNameForItsOutput()
        {
            using (Sandbox box = new Sandbox())
            {
                // The two inputs have different file names, one and two, so the merge needs a name
                // or output attribute to decide what to write.
                box.WriteVcxproj("a/one.vcxproj", "Debug|Win32");
                box.WriteVcxproj("b/two.vcxproj", "Release|Win32");
                string inputs = "<inputs><includes name='a/one.vcxproj'/><includes name='b/two.vcxproj'/></inputs>";

                // Giving both name and output is refused, and the next case refuses giving
                // neither.
                BuildException both = Assert.Throws<BuildException>(() => box.Run("<mergemyvcproj_msbuild name='lib' output='lib.vcxproj'>" + inputs + "</mergemyvcproj_msbuild>"));
                Assert.Contains("You must specify only one of", both.Message);

                BuildException none = Assert.Throws<BuildException>(() => box.Run("<mergemyvcproj_msbuild>" + inputs + "</mergemyvcproj_msbuild>"));
                Assert.Contains("specify 'name=<project name>' or 'output=<filePath>'", none.Message);

                // With name='lib', the output goes to package.builddir as lib.vcxproj, and its
                // ProjectGuid is the one made from the name.
                box.Run("<property name='package.builddir' value='out'/><mergemyvcproj_msbuild name='lib'>" + inputs + "</mergemyvcproj_msbuild>");
                Assert.Contains("<ProjectGuid>" + NantToVSTools.MakeGUIDfromString("lib") + "</ProjectGuid>", box.Read("out/lib.vcxproj"));
            }
        }

        [Fact]
        public void MergeSlnRefusesConflictingConfigurationsAndOtherFormatVersions()
        {
            using (Sandbox box = new Sandbox())
            {
                // Both solutions list Shared under Debug|Win32, but the second maps it to
                // Release|Win32, and the merge must refuse this.
                box.Write("one/one.sln", JobTests.Sln("Debug|Win32", "Debug|Win32", "", "Shared " + JobTests.Shared));
                box.Write("two/two.sln", JobTests.Sln("Debug|Win32", "Release|Win32", "", "Shared " + JobTests.Shared));
                string task = "<mergesln output='all.sln'><solutions><includes name='one/one.sln'/><includes name='two/two.sln'/></solutions></mergesln>";

                BuildException conflict = Assert.Throws<BuildException>(() => box.Run(task));
                Assert.Contains("Conflicting active configurations were found for project 'Shared'", conflict.Message);

                // vsversion 9.0 makes the merge expect format 10.00, so the 9.00 inputs from Sln
                // fail, and the message names the first solution's full path.
                BuildException version = Assert.Throws<BuildException>(() => box.Run("<property name='package.nantToVSTools.vsversion' value='9.0'/>" + task));
                Assert.Contains("Solution version 9.00 is found in " + Path.Combine(box.Dir, "one", "one.sln") + " where version 10.00 is expected", version.Message);
            }
        }

        [Fact]
        public void RelativePathsFollowTheRootAndPortableRules()
        {
            // Expected values are built with the platform separator, because GetRelativeFileName
            // returns native paths.
            string sep = Path.DirectorySeparatorChar.ToString();
            // /top/a/../b/c.txt normalises to /top/b/c.txt, and from /top/d that is one level up
            // and then into b.
            Assert.Equal(".." + sep + "b" + sep + "c.txt", NantToVSTools.GetRelativeFileName("/top/a/../b/c.txt", "/top/d"));
            // Paths that share nothing below the root come back as the full path while portable
            // mode is off.
            Assert.Equal(Path.GetFullPath("/x/c.txt"), NantToVSTools.GetRelativeFileName("/x/c.txt", "/y/d"));

            Project project = new Project();
            // Portable mode is a static setting taken from this property. The finally block resets
            // it from an empty project, because the tests share that state and run one at a time.
            project.Properties["package.nantToVSTools.portable"] = "true";
            NantToVSTools.SetPortable(project);
            try
            {
                // In portable mode, the same pair is walked through the root: two levels up from
                // /y/d, then into x.
                Assert.Equal(".." + sep + ".." + sep + "x" + sep + "c.txt", NantToVSTools.GetRelativeFileName("/x/c.txt", "/y/d"));
            }
            finally
            {
                NantToVSTools.SetPortable(new Project());
            }

            // ResetTables sets the final solution path for the static merge tables. The calls
            // below rebase paths written relative to /top/one/one.sln onto /top/all.
            ASolutionFile.ResetTables("/top/all/all.sln");
            // ..\\src from /top/one resolves to /top/src, which from /top/all is ..\src. With
            // true, the result ends in a backslash and the doubled separator is folded.
            Assert.Equal(@"..\src\", ASolutionFile.GetRelativePathAgainstFinalSolutionPath("/top/one/one.sln", @"..\\src", true));
            // ..\all from /top/one is the final solution's own folder, which comes back as .\.
            Assert.Equal(@".\", ASolutionFile.GetRelativePathAgainstFinalSolutionPath("/top/one/one.sln", @"..\all", true));
            // With false, the file path p\p.vcproj next to one.sln becomes ..\one\p\p.vcproj as
            // seen from /top/all.
            Assert.Equal(@"..\one\p\p.vcproj", ASolutionFile.GetRelativePathAgainstFinalSolutionPath("/top/one/one.sln", @"p\p.vcproj", false));

            // GetLinkPath drops the leading ../ steps and turns the forward slashes into
            // backslashes.
            Assert.Equal(@"src\a\b.fs", NantToVSTools.GetLinkPath("../../src/a/b.fs"));
        }
    }
}
