/*
 * Samples Windows performance counters for the whole machine and for each process, ranks processes
 * by CPU and working set, and writes the results to a text log. PerformanceContext keeps one pair
 * of live counters per process ID, refreshing them at most once a second and handing out copied
 * ProcessInfo snapshots. PerformanceController owns one context and the log file; it writes the
 * machine description when built and writes the top-five lists whenever a throttled message
 * arrives. Program allows only one running instance by holding a named mutex while the main form
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Windows.Forms;
using System.Threading;
using System.Linq;

namespace MATPerformanceCounter
{
    /// <summary>
    /// Plain snapshot returned to callers, so they never touch the live counters.
    /// </summary>
    public class ProcessInfo
    {
        public float CpuUsage;
        public float WorkingSet;
        public float WorkingSetPeak;

        public float PrivateBytes;
        public long Id;
        public string Name;
    }

    /// <summary>
    /// Pool entry pairing the last sampled values with the counters that produce them.
    /// </summary>
    public class ProcessPerformance
    {
        public float CpuUsage;
        public float WorkingSet;
        public float WorkingSetPeak;

        public float PrivateBytes;
        public long Id;
        public string Name;
        public PerformanceCounter CpuCounter;
        public PerformanceCounter WSCounter;
        public PerformanceCounter WSPCounter;
        public PerformanceCounter PBCounter;
    }

    public class OSInfo
    {
        public float OSCpuUsage;
        public float OSWorkingSet;
    }

    public class PerformanceContext
    {
        /// <summary>
        /// Keyed by process ID, so two instances with the same image get separate entries.
        /// </summary>
        protected Dictionary<long, ProcessPerformance> ProcessPool = new Dictionary<long, ProcessPerformance>();
        protected List<long> InvalidProcess = new List<long>();
        /// <summary>
        /// Starts at construction time, so an UpdateProcessPerformance call in the first second
        /// returns without filling the pool and the top lists come back empty.
        /// </summary>
        protected DateTime LastUpdateTime = DateTime.Now;

        protected PerformanceCounter TotalCpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        protected PerformanceCounter AvailableMemoryCounter = new PerformanceCounter("Memory", "Available KBytes");
        protected PerformanceCounter CommittedMemoryCounter = new PerformanceCounter("Memory", "Committed Bytes");

        protected float TotalCpuUsage;
        protected float AvailableMemory;
        protected float CommittedMemory;

        public void UpdateProcessPool()
        {
            PerformanceCounterCategory category = new PerformanceCounterCategory("Process");
            var instances = category.GetInstanceNames();
            foreach (var instance in instances)
            {
                // Instance names already tracked are skipped before any counter is opened for
                // them.
                if (ProcessPool.Where(d=>d.Value.Name == instance).Count() <= 0)
                {
                    try
                    {
                        // Opened read-only and disposed at once; its RawValue is the process ID
                        // used as the pool key.
                        using (var counter = new PerformanceCounter(category.CategoryName, "ID Process", instance, true))
                        {
                            var value = counter.RawValue;

                            if (ProcessPool.ContainsKey(value)) continue;

                            var pp = new ProcessPerformance();
                            pp.Name = instance;
                            pp.Id = value;
                            // These counters are bound to the instance name; once that instance
                            // disappears, reading them throws, and UpdateProcessPerformance then
                            // drops the entry.
                            pp.CpuCounter = new PerformanceCounter("Process", "% Processor Time", pp.Name);
                            pp.WSCounter = new PerformanceCounter("Process", "Working Set", pp.Name);
                            ProcessPool.Add(pp.Id, pp);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        public void UpdateSystemPerformance()
        {
            TotalCpuUsage = TotalCpuCounter.NextValue();
            // Available KBytes divided by 1024 gives MB, so 2097152 KB becomes 2048 MB.
            AvailableMemory = AvailableMemoryCounter.NextValue() / 1024.0f;
            // Committed Bytes divided twice by 1024 gives MB, the same unit as AvailableMemory, so
            // GetTotalMemory can add the two.
            CommittedMemory = CommittedMemoryCounter.NextValue() / 1024.0f / 1024.0f;
        }

        public void UpdateProcessPerformance()
        {
            // Rate counters need time between samples, so calls less than one second apart keep
            // the previous values and the top lists repeat them.
            if ((DateTime.Now - LastUpdateTime).TotalSeconds < 1) return;

            UpdateProcessPool();
            UpdateSystemPerformance();

            foreach (var i in ProcessPool)
            {
                try
                {
                    // Process CPU time is summed over all cores, so 200 on a 4-core machine
                    // becomes 50, a share of the whole machine.
                    i.Value.CpuUsage = i.Value.CpuCounter.NextValue() / Environment.ProcessorCount;
                    i.Value.WorkingSet = i.Value.WSCounter.NextValue() / 1024.0f / 1024.0f;
                }
                catch
                {
                    // Failing keys are gathered and removed after the loop, because removing from
                    // a dictionary while enumerating it throws.
                    InvalidProcess.Add(i.Key);
                }
            }

            foreach (var id in InvalidProcess)
            {
                ProcessPool.Remove(id);
            }

            InvalidProcess.Clear();

            LastUpdateTime = DateTime.Now;
        }

        public List<ProcessInfo> GetCpuUsageTop(int top = 5)
        {
            List<ProcessInfo> result = new List<ProcessInfo>();

            UpdateProcessPerformance();

            // The _Total instance sums every process, so it is filtered out before ranking; with
            // fewer than top entries, all remaining ones are returned.
            result = ProcessPool.Select(d => new ProcessInfo()
                {
                    Id = d.Value.Id,
                    Name = d.Value.Name,
                    CpuUsage = d.Value.CpuUsage,
                    WorkingSet = d.Value.WorkingSet,
                    WorkingSetPeak = d.Value.WorkingSetPeak,
                    PrivateBytes = d.Value.PrivateBytes,
                }).
                Where(d=>d.Name != "_Total").
                OrderByDescending(d => d.CpuUsage).
                Take(top).
                ToList();

            return result;
        }

        public List<ProcessInfo> GetMemoryUsageTop(int top = 5)
        {
            List<ProcessInfo> result = new List<ProcessInfo>();

            UpdateProcessPerformance();

            result = ProcessPool.Select(d => new ProcessInfo()
                {
                    Id = d.Value.Id,
                    Name = d.Value.Name,
                    CpuUsage = d.Value.CpuUsage,
                    WorkingSet = d.Value.WorkingSet,
                    WorkingSetPeak = d.Value.WorkingSetPeak,
                    PrivateBytes = d.Value.PrivateBytes,
                }).
                Where(d => d.Name != "_Total").
                OrderByDescending(d => d.WorkingSet).
                Take(top).
                ToList();

            return result;
        }

        public string GetSystemInformation()
        {
            var sb = new StringBuilder(string.Empty);
            // Refreshes the machine counters so the Memory line below uses current figures.
            UpdateSystemPerformance();

            string cpu = "";
            string gpu = "";
            string gpuRam = "";

            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("Select * from Win32_Processor");
                // When there are several processors or video controllers, the one enumerated last
                // wins.
                foreach (ManagementObject mo in mos.Get())
                {
                    cpu = mo["Name"].ToString();
                }

                ManagementObjectSearcher mosVideo = new ManagementObjectSearcher("Select * from Win32_VideoController");
                foreach (ManagementObject mo in mosVideo.Get())
                {
                    gpu = mo["Name"].ToString();
                    gpuRam = mo["AdapterRAM"].ToString();
                }

                sb.Append("System Information:\r\n");
                sb.AppendFormat("OS:  {0}", Environment.OSVersion);

                // Pointer size reports the bitness of this process, not of the operating system.
                if (IntPtr.Size == 8)
                    sb.AppendFormat(" x64\r\n");
                else
                    sb.AppendFormat(" x86\r\n");

                sb.AppendFormat("SystemDirectory:  {0}\r\n", Environment.SystemDirectory);
                sb.AppendFormat("CPU:  {0} x{1}\r\n", cpu, Environment.ProcessorCount);
                // AdapterRAM is in bytes; dividing twice by 1024 gives MB.
                sb.AppendFormat("GPU:  {0} {1:N} Mb\r\n", gpu, Convert.ToInt64(gpuRam) / 1024 / 1024);
                sb.AppendFormat("Memory:  {0:N}/{1:N} Mb\r\n", this.GetCommittedMemory(), this.GetTotalMemory());
            }
            catch
            {
            }

            return sb.ToString();
        }

        public float GetCommittedMemory()
        {
            return CommittedMemory;
        }

        public float GetAvailableMemory()
        {
            return AvailableMemory;
        }

        public float GetTotalMemory()
        {
            return CommittedMemory + AvailableMemory;
        }

        public float GetTotalCpuUsage()
        {
            return TotalCpuUsage;
        }
    }

    public class PerformanceController
    {
        protected FileStream logFile = null;
        protected StreamWriter logWriter = null;

        /// <summary>
        /// Each controller owns its own context, which holds the counter state for every report.
        /// </summary>
        protected PerformanceContext matpc = new PerformanceContext();

        protected DateTime lastMatPostMessageTime = DateTime.Now;

        public PerformanceController()
        {
            Log("Create log file");
            Log(matpc.GetSystemInformation());
        }

        public void PrintPerformanceContext()
        {
            // Machine figures come from the last refresh, before GetCpuUsageTop triggers a new
            // one.
            Log(string.Format("Print performance context info {0:N}% {1:N}/{2:N} MB", matpc.GetTotalCpuUsage(), matpc.GetCommittedMemory(), matpc.GetTotalMemory()));

            var cpuUsageTop = matpc.GetCpuUsageTop(5);

            foreach (var info in cpuUsageTop)
            {
                Log(string.Format("[C] - {0:D6}\t\t{1}\t\t{2}%\t\t{3} MB", info.Id, info.Name.PadRight(50), info.CpuUsage.ToString("N").PadLeft(6), info.WorkingSet.ToString("N").PadLeft(15)));
            }

            var memoryUsageTop = matpc.GetMemoryUsageTop(5);

            foreach (var info in memoryUsageTop)
            {
                Log(string.Format("[M] - {0:D6}\t\t{1}\t\t{2}%\t\t{3} MB", info.Id, info.Name.PadRight(50), info.CpuUsage.ToString("N").PadLeft(6), info.WorkingSet.ToString("N").PadLeft(15)));
            }
        }
        
        public void Log(string log)
        {
            try
            {
                // The file is created lazily on first use in the working directory, and
                // FileMode.Create truncates any earlier log.
                if (logFile == null)
                {
                    logFile = new FileStream(@".\MATPC.log", FileMode.Create);
                    logWriter = new StreamWriter(logFile);
                }

                if (logWriter == null) return;

                logWriter.WriteLine("{0}:{1}", DateTime.Now, log);
            }
            catch
            {
            }
        }

        public void CloseLog()
        {
            if (logFile == null) return;

            // Logged before the writer closes so the line still reaches the file.
            Log("Close log file");

            logFile.Flush();
            logWriter.Close();
            logFile.Close();

            // Clearing both fields means a later Log call recreates and truncates the file.
            logFile = null;
            logWriter = null;
        }

        public void OnMatPostMessage(long proId, int fps)
        {
            // Messages closer together than two seconds are ignored; the timestamp moves only when
            // a report runs.
            if ((DateTime.Now - lastMatPostMessageTime).TotalSeconds < 2) return;

            try
            {
                this.Log(string.Format("Get mat message id:{0} fps:{1}", proId, fps));
                PrintPerformanceContext();
            }
            catch
            {
            }

            lastMatPostMessageTime = DateTime.Now;
        }

        public bool CheckMatGame()
        {
            var processes = Process.GetProcesses();
            // Matches the exact process name, and the method returns true only when exactly one
            // such process exists.
            var count = processes.Count(d => d.ProcessName == "MAT");
            if (count == 0)
            {
                this.Log("Cant find mat process");
                return false;
            }
            if (count > 1)
            {
                this.Log("Find multiple mat process");
                return false;
            }
            return true;
        }
    }

    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The mutex is requested already owned; createdNew is false when another instance
            // holds the name, and that instance keeps running alone.
            Mutex mutex = new Mutex(true, @"MATPerformanceCounterMutex", out bool createdNew);
            if (!createdNew){
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());

            // Reached only after the form closes, which keeps the mutex referenced and held for
            // the whole run.
            mutex.ReleaseMutex();
        }
    }
}
