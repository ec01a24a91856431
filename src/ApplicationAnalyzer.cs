using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Class to run the application analysis
    /// </summary>
    [DtpPlugin(Id, Name, Description)]
    public class ApplicationAnalyzer : BaseAnalyzerPlugin
    {
        #region Plugin Public

        /// <summary>
        /// Identifier of the plugin
        /// </summary>
        private const string Id = "{149363bd-e395-475e-86a0-1759bb9056bc}";
        /// <summary>
        /// Name of the plugin
        /// </summary>
        private const string Name = "Application Analyzer Plugin";
        /// <summary>
        /// Id of the plugin, to be used when logging information
        /// </summary>
        private const string LogId = "AppAnlzr";
        /// <summary>
        /// Description of the plugin
        /// </summary>
        private const string Description = "Analyze the data related to applications";

        /// <summary>
        /// Constructor for the Analyzer
        /// </summary>
        /// <param name="agent">Agent reference</param>
        public ApplicationAnalyzer(IAgent agent) : base(LogId) { }

        #endregion

        #region Analysis

        /// <summary>
        /// Do an application analysis. This analysis calculates how much time each application runs, its resource usage and how often it crashed or froze.
        /// </summary>
        /// <param name="itemId">All applications or a specific one</param>
        /// <param name="fromTime">Start date n time</param>
        /// <param name="toTime">End date and time</param>
        /// <param name="dependencies">Data this analysis depends on</param>
        /// <param name="ct">Cancellation Token</param>
        /// <returns>List of results containing application usage metrics</returns>
        [AnalysisMethod]
        private List<AnalysisDatatypeItem<ApplicationAnalysis>> RunApplicationAnalysis(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, AppAnalysisDependencies dependencies, CancellationToken ct)
        {
            // Foreground, crash and freeze collections may be empty but not null.
            if (dependencies == null || dependencies.ForegroundInfo == null || dependencies.CrashEvents == null || dependencies.FrozeEvents == null)
                throw new ArgumentNullException(nameof(AppAnalysisDependencies));
            // At least one process sample is required; without any there is nothing to base CPU,
            // memory or running time on.
            if (dependencies?.ProcessInfo.Any() != true)
                throw new InsufficientAnalyticsDependenciesException("Not enough ProcessInformation");

            // Every source is wrapped in a common sample type so that grouping and field
            // extraction happen in one pass.
            List<BaseSample> samples = new List<BaseSample>();
            samples.AddRange(dependencies.ProcessInfo.Select(s => new ProcessInfoSample(s.Data, s.Timestamp)));
            samples.AddRange(dependencies.ForegroundInfo.Select(s => new ForegroundInfoSample(s.Data)));
            samples.AddRange(dependencies.CrashEvents.Select(s => new CrashSample(s.Data)));
            samples.AddRange(dependencies.FrozeEvents.Select(s => new FreezeSample(s.Data)));

            Dictionary<string, IntermediateApplicationData> intermediateResultsByAppId = new();

            // Invalid samples are dropped before grouping, because a missing name, version or path
            // would otherwise create meaningless or mixed-up groups.
            foreach ((string appId, BaseSample baseSample) in samples.Where(s => s.IsValid).Select(s => (s.Key, s)))
            {
                // The first sample of an application creates its accumulator; later samples with
                // the same key reuse it.
                if (!intermediateResultsByAppId.TryGetValue(appId, out var intermediateApplicationData))
                    intermediateApplicationData = intermediateResultsByAppId[appId] = new();

                baseSample.Analyze(intermediateApplicationData);
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            // All applications are aggregated first, and the requested item is filtered out
            // afterwards. A single requested application that has no valid samples yields an empty
            // list. Every result shares one creation timestamp.
            return intermediateResultsByAppId
                .Select(pair => (ItemId: new ItemId($"Application_{pair.Key}"), pair.Value))
                .Where(x => itemId.IsAll || itemId == x.ItemId)
                .Select(x => new AnalysisDatatypeItem<ApplicationAnalysis>(x.Value.GenerateResult(), x.ItemId, now))
                .ToList();
        }

        /// <summary>
        /// Class to hold temporary data while going through all the analysis data
        /// </summary>
        private class IntermediateApplicationData
        {
            /// <summary>
            /// Gets the result shaped the analysis expects
            /// </summary>
            /// <returns>Application analysis</returns>
            public ApplicationAnalysis GenerateResult()
            {
                // CPU time is summed over all of the application's samples and divided by the
                // summed sampling intervals, then capped at 100%. For example, 12 s of CPU over 10
                // s of sampling gives 1.2, which is reported as 100. With no positive sample time
                // the value is null.
                Result.CpuUtilizationPercentage = TotalSampleTime <= 0 ? null : Math.Min(1f, TotalCpuTime / TotalSampleTime) * 100f;
                Result.AveragePagedMemoryInBytes = MemoryPagedInBytes.Average;
                Result.AverageWorkingSetMemoryInBytes = MemoryWorkingSetInBytes.Average;
                Result.AverageNonPagedMemoryInBytes = MemoryNonPagedInBytes.Average;
                // With no samples the sums are null; they are reported as 0 so these fields are
                // always set.
                Result.DiskIOBytes = DiskIO.Sum ?? 0;
                Result.NetworkIOBytes = NetworkingIO.Sum ?? 0;


                // Figure out time when the application was running
                List<(DateTimeOffset Start, DateTimeOffset End)> activityTime = new();

                foreach ((uint _, List<(DateTimeOffset Timestamp, float ElapsedSeconds)> samples) in Processes)
                {
                    // Samples arrive in input order, so they are sorted by timestamp before taking
                    // differences between neighbours.
                    samples.Sort((a, b) => DateTimeOffset.Compare(a.Timestamp, b.Timestamp));

                    (DateTimeOffset Timestamp, float ElapsedSeconds)? previous = null;
                    foreach ((DateTimeOffset timestamp, float elapsedSeconds) in samples)
                    {
                        if (previous != null)
                        {
                            double timestampDiff = (timestamp - previous.Value.Timestamp).TotalSeconds;
                            float measuredDiff = elapsedSeconds - previous.Value.ElapsedSeconds;

                            // Two samples of one process ID normally cover the whole gap between
                            // their timestamps. When the process's elapsed time grew by at least
                            // 60 seconds less than the wall-clock gap, only half of the measured
                            // growth is credited at each end. For example, samples at t=0 (elapsed
                            // 10) and t=300 (elapsed 40) give a measured difference of 30, which
                            // is at most 300 - 60, so (0,15) and (285,300) are added instead of
                            // (0,300).
                            if (measuredDiff >= 0 && measuredDiff <= timestampDiff - 60)
                            {
                                TimeSpan diff = TimeSpan.FromSeconds(measuredDiff / 2);
                                activityTime.Add((previous.Value.Timestamp, previous.Value.Timestamp + diff));
                                activityTime.Add((timestamp - diff, timestamp));
                            }
                            else
                                activityTime.Add((previous.Value.Timestamp, timestamp));
                        }

                        previous = (timestamp, elapsedSeconds);
                    }
                }

                // The merge loop below depends on this ascending order of start times.
                activityTime.Sort((a, b) => DateTimeOffset.Compare(a.Start, b.Start));

                int current = 0;
                double total = 0;


                // Overlapping or touching intervals, including those from different processes, are
                // merged before summing so concurrent processes are not counted twice. For
                // example, (0,10), (5,20) and (30,40) merge to (0,20) and (30,40), for a total of
                // 30 seconds.
                while (current < activityTime.Count)
                {
                    var period = activityTime[current++];

                    while (current < activityTime.Count)
                    {
                        var next = activityTime[current];

                        // The list is sorted by start, so the first interval starting after the
                        // current period's end closes the period. The next.Start < period.Start
                        // test cannot be true after that sort.
                        if (next.Start < period.Start || next.Start > period.End)
                            break;

                        current++;

                        if (next.End > period.End)
                            period.End = next.End;
                    }

                    total += (period.End - period.Start).TotalSeconds;
                }


                Result.RunningTimeInSeconds = (float)total;

                return Result;
            }

            /// <summary>
            /// Supporting structure for adding up numbers
            /// </summary>
            public class Number
            {
                #region Private

                private ulong sum = 0;
                private ulong count = 0;
                #endregion

                #region Public
                /// <summary>
                /// Add a new number to process
                /// </summary>
                /// <param name="value">Number to be added</param>
                public void Add(ulong? value)
                {
                    if (value != null)
                        (sum, count) = (sum + (ulong)value, count + 1);
                }

                /// <summary>
                /// Gets the average of all numbers provided so far
                /// </summary>
                public ulong? Average => count == 0 ? null : sum / count;

                /// <summary>
                /// Gets the sum of all numbers provided so far
                /// </summary>
                public ulong? Sum => count == 0 ? null : sum;

                #endregion
            }

            #region Public
            /// <summary>
            /// Partially build result
            /// </summary>
            public ApplicationAnalysis Result = new ApplicationAnalysis() { CrashCount = 0, FreezeCount = 0, ForegroundTimeInSeconds = 0 };

            /// <summary>
            /// Amount of memory assigned to the application which can be paged
            /// </summary>
            public Number MemoryPagedInBytes = new();

            /// <summary>
            /// Amount of memory assigned to the application which cannot be paged
            /// </summary>
            public Number MemoryNonPagedInBytes = new();

            /// <summary>
            /// Total amount of memory used by the application
            /// </summary>
            public Number MemoryWorkingSetInBytes = new();

            /// <summary>
            /// Total amount of time the processor is busy running this application
            /// </summary>
            public float TotalCpuTime;

            /// <summary>
            /// Total amount of time recorded for sampling 
            /// </summary>
            public float TotalSampleTime;

            /// <summary>
            /// Amount of data read or written to the drives
            /// </summary>
            public Number DiskIO = new();

            /// <summary>
            /// Amount of data received or sent over the network
            /// </summary>
            public Number NetworkingIO = new();

            /// <summary>
            /// Collection of processes that belong to this application
            /// </summary>
            public Dictionary<uint, List<(DateTimeOffset Timestamp, float ElapsedSeconds)>> Processes = new();
            #endregion
        }

        #endregion

        #region Analysis / Samples

        /// <summary>
        /// Represents a single piece of data to be analyzed
        /// </summary>
        private abstract class BaseSample
        {
            /// <summary>
            /// Gets if the sample is valid
            /// </summary>
            public virtual bool IsValid => !String.IsNullOrWhiteSpace(Name) && !String.IsNullOrWhiteSpace(Version) && !String.IsNullOrWhiteSpace(ImagePath);

            /// <summary>
            /// Gets the key for this application
            /// </summary>
            public string Key
            {
                get
                {
                    // The key depends only on image path and version, so samples from any of the
                    // four sources that share both fall into the same application group, whatever
                    // name they report. The hash yields a fixed-length uppercase hex string.
                    byte[] data = Encoding.UTF8.GetBytes($"{ImagePath}@{Version}");
                    return Convert.ToHexString(_md5Hasher.ComputeHash(data));
                }
            }

            /// <summary>
            /// Gets the application name
            /// </summary>
            protected abstract string Name { get; }

            /// <summary>
            /// Gets the application version
            /// </summary>
            protected abstract string Version { get; }

            /// <summary>
            /// Gets the application path
            /// </summary>
            protected abstract string ImagePath { get; }

            /// <summary>
            /// Updates the application data object using the latest sample available
            /// </summary>
            /// <param name="app">Application data to be updated</param>
            public void Analyze(IntermediateApplicationData app)
            {
                // The first sample processed for a key sets name, version and path. Later samples
                // never overwrite them, so the reported name follows sample order: process info
                // first, then foreground, crash and freeze.
                if (string.IsNullOrEmpty(app.Result.Name))
                    app.Result.Name = Name;
                if (string.IsNullOrEmpty(app.Result.Version))
                    app.Result.Version = Version;
                if (string.IsNullOrEmpty(app.Result.ImagePath))
                    app.Result.ImagePath = ImagePath;

                AnalyzeSample(app);
            }

            protected abstract void AnalyzeSample(IntermediateApplicationData result);
        }

        /// <summary>
        /// Data associated with a single process information sample
        /// </summary>
        private class ProcessInfoSample : BaseSample
        {
            private ProcessInformation _sample;
            private DateTimeOffset _timestamp;
            protected override string Name => _sample.ProductName;
            protected override string Version => _sample.ProductVersion;
            protected override string ImagePath => _sample.ModulePath;

            public ProcessInfoSample(ProcessInformation sample, DateTimeOffset timestamp)
            {
                (_sample, _timestamp) = (sample, timestamp);
            }

            protected override void AnalyzeSample(IntermediateApplicationData app)
            {
                app.MemoryPagedInBytes.Add(_sample.PagedPoolBytes);
                app.MemoryNonPagedInBytes.Add(_sample.PoolNonpagedBytes);
                app.MemoryWorkingSetInBytes.Add(_sample.WorkingSetPrivateInBytes);
                // Missing received or sent counts are treated as zero, so every process sample
                // adds a network value, even 0.
                app.NetworkingIO.Add((_sample.NetworkReceivedTotalInBytes ?? 0) + (_sample.NetworkSentTotalInBytes ?? 0));

                // Negative or missing CPU and interval values add nothing, so the ratio above is
                // never driven negative.
                app.TotalCpuTime += _sample.ProcessorTimeInSeconds >= 0 ? _sample.ProcessorTimeInSeconds.Value : 0;
                app.TotalSampleTime += _sample.SamplingIntervalInSeconds >= 0 ? _sample.SamplingIntervalInSeconds.Value : 0;
                // Disk traffic is estimated as rate times interval. For example, 1000 bytes/s over
                // 30 s adds 30000 bytes. If either value is missing the product is null and the
                // sample is skipped by Number.Add.
                app.DiskIO.Add((ulong?)(_sample.DataBytesPerSec * _sample.SamplingIntervalInSeconds));

                // Only samples with both a process ID and an elapsed time take part in the
                // running-time calculation.
                if (_sample.ProcessId != null && _sample.ElapsedTimeInSeconds != null)
                {
                    uint processId = _sample.ProcessId.Value;
                    if (!app.Processes.TryGetValue(processId, out var list))
                        list = app.Processes[processId] = new();

                    list.Add((_timestamp, _sample.ElapsedTimeInSeconds.Value));
                }
            }
        }

        /// <summary>
        /// Data associated with a single foreground application info
        /// </summary>
        private class ForegroundInfoSample : BaseSample
        {
            private ForegroundApplicationInfo _sample;
            protected override string Name => _sample.ProductName;
            protected override string Version => _sample.ProductVersion;
            protected override string ImagePath => _sample.FullExeName;

            public ForegroundInfoSample(ForegroundApplicationInfo sample)
            {
                _sample = sample;
            }

            protected override void AnalyzeSample(IntermediateApplicationData app)
            {
                // Only positive focus durations add to foreground time.
                if (_sample.TotalOnFocusDurationInSeconds is float seconds and > 0)
                    app.Result.ForegroundTimeInSeconds += seconds;
            }
        }

        /// <summary>
        /// Data associated with a crash event
        /// </summary>
        private class CrashSample : BaseSample
        {
            private ApplicationCrashEvent _sample;
            protected override string Name => _sample.FaultingProcessProductName;
            /// <summary>
            /// The application version reported with the event is preferred; the product version of
            /// the faulting process is used only when it is null.
            /// </summary>
            protected override string Version => _sample.AppVersion ?? _sample.FaultingProcessProductVersion;
            protected override string ImagePath => _sample.FaultingProcessName;

            public CrashSample(ApplicationCrashEvent sample)
            {
                _sample = sample;
            }

            protected override void AnalyzeSample(IntermediateApplicationData app)
            {
                app.Result.CrashCount += 1;
            }
        }

        /// <summary>
        /// Data associated with a freeze event 
        /// </summary>
        private class FreezeSample : BaseSample
        {
            private ApplicationHangEvent _sample;
            protected override string Name => _sample.FaultingProcessProductName;
            protected override string Version => _sample.AppVersion ?? _sample.FaultingProcessProductVersion;
            protected override string ImagePath => _sample.ApplicationPath;

            public FreezeSample(ApplicationHangEvent sample)
            {
                _sample = sample;
            }

            protected override void AnalyzeSample(IntermediateApplicationData app)
            {
                app.Result.FreezeCount += 1;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Record type for yet to come analysis -- so the analysis framework knows what those dependencies are
        /// </summary>
        /// <param name="ProcessInfo">Datatype for process information</param>
        [AnalysisDependencies]
        private record AppAnalysisDependencies(
            IEnumerable<CollectionSample<ProcessInformation>> ProcessInfo,
            IEnumerable<CollectionSample<ForegroundApplicationInfo>> ForegroundInfo,
            IEnumerable<CollectionSample<ApplicationCrashEvent>> CrashEvents,
            IEnumerable<CollectionSample<ApplicationHangEvent>> FrozeEvents);

        /// <summary>
        /// Instance of a MD5 hasher
        /// </summary>
        private static MD5 _md5Hasher = MD5.Create();

        #endregion
    }
}
