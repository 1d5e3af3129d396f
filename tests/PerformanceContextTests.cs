using System;
using System.Linq;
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
                foreach (var process in processes) ProcessPool.Add(process.Id, process);
                LastUpdateTime = DateTime.Now;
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

            Assert.Equal(new[] { "b", "e", "c", "d", "a" }, context.GetCpuUsageTop(5).Select(d => d.Name));
            Assert.Equal(new[] { "a", "c", "f" }, context.GetMemoryUsageTop(3).Select(d => d.Name));
        }
    }
}
