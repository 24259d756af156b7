// Runs the build file named on the command line with the nantToVSTools tasks, as NAnt would.
try
{
    NAnt.Core.Project.Run(args[0], typeof(DRASANEX.nantToVSTools.SlnMaker).Assembly);
    return 0;
}
catch (NAnt.Core.BuildException e)
{
    System.Console.Error.WriteLine("BUILD FAILED: " + e.Message);
    return 1;
}
