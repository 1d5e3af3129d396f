using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace MATPerformanceCounter.Tests
{
    public class PerformanceContextTests
    {
        // A context whose pool holds the given processes, just updated, so that the top lists read them as they are.
        class PooledContext : PerformanceContext
        {
            public PooledContext(params ProcessPerformance[] processes)
            {
                foreach (var process in processes) Add(process);
                LastUpdateTime = DateTime.Now;
            }

            // Adds a process and lets the next top list update the pool.
            public void Add(ProcessPerformance process)
            {
                ProcessPool.Add(process.Id, process);
                LastUpdateTime = DateTime.Now.AddSeconds(-1);
            }
        }

        static ProcessPerformance Process(long id, string name, float cpu, float workingSet)
        {
            return new ProcessPerformance() { Id = id, Name = name, CpuUsage = cpu, WorkingSet = workingSet };
        }

        [Fact]
        public void TopListsOrderByCpuAndMemoryLeaveOutTotalAndTakeTop()
        {
            var context = new PooledContext(
                Process(0, "_Total", 100, 9000),
                Process(1, "a", 10, 600), Process(2, "b", 50, 100), Process(3, "c", 30, 500),
                Process(4, "d", 20, 300), Process(5, "e", 40, 200), Process(6, "f", 5, 400));

            // CPU order is b 50, e 40, c 30, d 20, a 10; f at 5 falls past the top 5, and _Total
            // is left out despite its 100.
            Assert.Equal(new[] { "b", "e", "c", "d", "a" }, context.GetCpuUsageTop(5).Select(d => d.Name));
            // By working set a 600, c 500 and f 400 make the top 3; _Total at 9000 is left out.
            Assert.Equal(new[] { "a", "c", "f" }, context.GetMemoryUsageTop(3).Select(d => d.Name));
        }

        [Fact]
        public void ANewProcessWithTheIdOfAnExitedOneIsReported()
        {
            var context = new PooledContext();
            // A process without counters fails to read, as one does once it has exited.
            context.Add(Process(7, "exited", 0, 0));
            // Asking for 100 keeps the count from cutting anything, so only the failed read can
            // leave id 7 out.
            Assert.DoesNotContain(7L, context.GetCpuUsageTop(100).Select(d => d.Id));

            // A readable process under the same id: this one, by Mono's "pid/name" instance name.
            var self = System.Diagnostics.Process.GetCurrentProcess();
            var process = Process(7, self.Id + "/" + self.ProcessName, 0, 0);
            process.CpuCounter = new PerformanceCounter("Process", "% Processor Time", process.Name);
            process.WSCounter = new PerformanceCounter("Process", "Working Set", process.Name);
            context.Add(process);
            Assert.Contains(7L, context.GetCpuUsageTop(100).Select(d => d.Id));
        }

        [Fact]
        public void TotalCpuUsageIsTheProcessorTotalAsItIs()
        {
            var context = new PerformanceContext();
            context.UpdateSystemPerformance();
            // Every core busy for a second: the processor total, an average over the cores, is then near 100%.
            var threads = Enumerable.Range(0, Environment.ProcessorCount).Select(i => new Thread(() =>
            {
                var end = DateTime.Now.AddSeconds(1);
                while (DateTime.Now < end) { }
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            context.UpdateSystemPerformance();

            // The bound is 60 rather than 100 because the time between the two updates runs past
            // the busy second; the failure message shows the value read.
            Assert.True(context.GetTotalCpuUsage() > 60, context.GetTotalCpuUsage() + "%");
        }
    }
}
