// Stand-in for the host framework's datatypes, which no package registry serves.
// Each type holds only the properties that the plug-in reads or sets.

namespace Torritix.TechHub.AnalyticsDatatypes
{
    /// <summary>
    /// Usage metrics of one application
    /// </summary>
    public class ApplicationAnalysis
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string ImagePath { get; set; }
        public float? CpuUtilizationPercentage { get; set; }
        public ulong? AveragePagedMemoryInBytes { get; set; }
        public ulong? AverageWorkingSetMemoryInBytes { get; set; }
        public ulong? AverageNonPagedMemoryInBytes { get; set; }
        public ulong? DiskIOBytes { get; set; }
        public ulong? NetworkIOBytes { get; set; }
        public float? RunningTimeInSeconds { get; set; }
        public float? ForegroundTimeInSeconds { get; set; }
        public int? CrashCount { get; set; }
        public int? FreezeCount { get; set; }
    }
}

namespace Torritix.TechHub.Datatypes
{
    /// <summary>
    /// Resource usage of one process over one sampling interval
    /// </summary>
    public class ProcessInformation
    {
        public uint? ProcessId { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public string ModulePath { get; set; }
        public ulong? PagedPoolBytes { get; set; }
        public ulong? PoolNonpagedBytes { get; set; }
        public ulong? WorkingSetPrivateInBytes { get; set; }
        public ulong? NetworkReceivedTotalInBytes { get; set; }
        public ulong? NetworkSentTotalInBytes { get; set; }
        public float? ProcessorTimeInSeconds { get; set; }
        public float? SamplingIntervalInSeconds { get; set; }
        public float? DataBytesPerSec { get; set; }
        public float? ElapsedTimeInSeconds { get; set; }
    }

    /// <summary>
    /// Time an application had the focus
    /// </summary>
    public class ForegroundApplicationInfo
    {
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public string FullExeName { get; set; }
        public float? TotalOnFocusDurationInSeconds { get; set; }
    }

    /// <summary>
    /// An application crash
    /// </summary>
    public class ApplicationCrashEvent
    {
        public string FaultingProcessProductName { get; set; }
        public string FaultingProcessProductVersion { get; set; }
        public string AppVersion { get; set; }
        public string FaultingProcessName { get; set; }
    }

    /// <summary>
    /// An application that stopped responding
    /// </summary>
    public class ApplicationHangEvent
    {
        public string FaultingProcessProductName { get; set; }
        public string FaultingProcessProductVersion { get; set; }
        public string AppVersion { get; set; }
        public string ApplicationPath { get; set; }
    }
}
