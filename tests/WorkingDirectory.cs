using System;
using System.IO;
using Xunit;

// One test at a time: the socket and pipe tests wait on timeouts of the code under test, which a busy thread pool
// (tests running beside them on a 2-core machine) can outlast.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALLANO.Tests
{
    /// <summary>
    /// Tests of classes that read and write files beside the program (relative paths such as _resources/) run here:
    /// alone, in a directory of their own, each as a freshly started program (a new AppDomain, so static caches are empty).
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class WorkingDirectory
    {
        /// <summary>
        /// Test classes join this collection with [Collection(WorkingDirectory.Name)].
        /// </summary>
        public const string Name = "working directory";

        public static string NewDirectory()
        {
            // The directory is not removed here.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "callano-" + Path.GetRandomFileName())).FullName;
        }

        /// <summary>Writes _resources/{name} in dir.</summary>
        public static void Resource(string dir, string name, string xml)
        {
            Directory.CreateDirectory(Path.Combine(dir, "_resources"));
            File.WriteAllText(Path.Combine(dir, "_resources", name), xml);
        }

        /// <summary>Runs program in a new AppDomain with dir as the current directory; returns what it passed to Result.</summary>
        public static string Run(string dir, CrossAppDomainDelegate program)
        {
            var old = Environment.CurrentDirectory;
            // Reusing this domain's setup lets the new domain load assemblies from the same base
            // directory.
            var domain = AppDomain.CreateDomain("program", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The current directory belongs to the whole process, not to one domain. That is
                // why it is restored in finally and why these tests must not run side by side.
                Environment.CurrentDirectory = dir;
                domain.DoCallBack(program);
                // This is null when the program never calls Result.
                return (string)domain.GetData("result");
            }
            finally
            {
                Environment.CurrentDirectory = old;
                AppDomain.Unload(domain);
            }
        }

        public static void Result(params object[] values)
        {
            // Null values become empty strings, e.g. Result(1, "a", null) gives "1|a|".
            AppDomain.CurrentDomain.SetData("result", string.Join("|", values));
        }
    }
}
