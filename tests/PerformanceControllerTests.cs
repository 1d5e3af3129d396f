using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The controller logs to .\MATPC.log in the working directory, which is the process's own: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MATPerformanceCounter.Tests
{
    public class PerformanceControllerTests
    {
        public static readonly string MatStandIn = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/MAT/bin/Debug/net10.0/MAT"));

        public static string NewFolder()
        {
            // A GUID name gives every call a new, empty folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        public PerformanceControllerTests()
        {
            // xUnit makes a new instance for each test, so each test starts in its own empty
            // working folder and reads only its own log.
            Directory.SetCurrentDirectory(NewFolder());
        }

        static string CloseAndReadLog(PerformanceController controller)
        {
            controller.CloseLog();
            return File.ReadAllText(@".\MATPC.log");
        }

        [Fact]
        public void OnMatPostMessageDropsMessagesWithinTwoSecondsOfTheLast()
        {
            var controller = new PerformanceController();
            controller.OnMatPostMessage(101, 10);
            // 2100 ms puts the second message just past two seconds after the first, while the
            // third follows at once and must be dropped.
            Thread.Sleep(2100);
            controller.OnMatPostMessage(102, 20);
            controller.OnMatPostMessage(103, 30);

            var log = CloseAndReadLog(controller);
            Assert.DoesNotContain("id:101 ", log);
            Assert.Contains("Get mat message id:102 fps:20", log);
            Assert.DoesNotContain("id:103 ", log);
        }

        [Fact]
        public void CheckMatGameWantsExactlyOneMatProcess()
        {
            var controller = new PerformanceController();
            var first = Process.Start(MatStandIn, "4");
            Thread.Sleep(1000);
            Assert.True(controller.CheckMatGame());

            var second = Process.Start(MatStandIn, "2");
            Thread.Sleep(1000);
            Assert.False(controller.CheckMatGame());
            first.WaitForExit();
            second.WaitForExit();

            Assert.Contains("Find multiple mat process", CloseAndReadLog(controller));
        }
    }
}
