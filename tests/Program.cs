using Xunit.Runner.InProc.SystemConsole;

namespace ZALNERA.SSO.Tests
{
    /// <summary>
    /// The test executable's entry point: xunit.v3's console runner, without the watchdog that
    /// its ConsoleRunner.Run queues on the thread pool as it returns. Mono's shutdown aborts that
    /// work item while it starts its timer, and now and then this kills the process at exit.
    /// </summary>
    internal static class Program
    {
        public static int Main(string[] args)
        {
            using (var runner = new ConsoleRunner(args))
                return runner.EntryPoint().GetAwaiter().GetResult();
        }
    }
}
