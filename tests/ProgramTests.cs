using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MATPerformanceCounter.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void LogsTheGamesMessagesUntilTheGameEnds()
        {
            var folder = PerformanceControllerTests.NewFolder();
            var game = Process.Start(new ProcessStartInfo(PerformanceControllerTests.MatStandIn, "8") { WorkingDirectory = folder, UseShellExecute = false });
            var counter = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MATPerformanceCounter.exe") + "\"") { WorkingDirectory = folder, UseShellExecute = false });

            Assert.True(counter.WaitForExit(30000));
            Assert.True(game.HasExited);

            var log = File.ReadAllText(Path.Combine(folder, @".\MATPC.log"));
            Assert.Contains("Create log file", log);
            // The fps pattern allows no zero and no leading zero, so the game's message must carry
            // some frames.
            Assert.Matches(@"Get mat message id:" + game.Id + @" fps:[1-9]\d*\r?\n", log);
            Assert.Contains("[C] - ", log);
            Assert.Contains("[M] - ", log);
            Assert.Contains("Cant find mat process", log);
            Assert.Contains("Close log file", log);
        }
    }
}
