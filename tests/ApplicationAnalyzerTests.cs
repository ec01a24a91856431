/*
 * Builds small JSON inputs from single-quoted fragments and runs them through Host.Analyze, which
 * loads the analyzer plug-in by reflection, deserializes the input into its dependencies record
 * and returns the analysis result, cast here to a list of ApplicationAnalysis items. Input wraps
 * the four source arrays into one object, At wraps fields into a timestamped sample, and Process
 * and Sample add the identity fields that process samples are grouped by. Each test then checks
 * one rule of the analysis through the metrics or exceptions it produces.
 */
using Example;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the plug-in through the example host with small inputs
    /// </summary>
    public class ApplicationAnalyzerTests
    {
        /// <summary>
        /// Only offsets from this base matter; At adds the given seconds and writes the timestamp
        /// in round-trip format.
        /// </summary>
        private static readonly DateTimeOffset Start = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// A null item id becomes ItemId.All, so a default run covers every application; the cast
        /// throws if the analysis returns any other type.
        /// </summary>
        private static List<AnalysisDatatypeItem<ApplicationAnalysis>> Run(string json, ItemId itemId = null) =>
            (List<AnalysisDatatypeItem<ApplicationAnalysis>>)Host.Analyze(json, itemId ?? ItemId.All);

        /// <summary>
        /// Input with the given samples of each source; a null source is left out
        /// </summary>
        private static string Input(string processInfo, string foregroundInfo = "", string crashEvents = "", string frozeEvents = "")
        {
            // A null source is dropped entirely, while an empty string gives an empty array, so
            // Input("") keeps processInfo as [] with no samples.
            var sources = new[] { ("processInfo", processInfo), ("foregroundInfo", foregroundInfo), ("crashEvents", crashEvents), ("frozeEvents", frozeEvents) };
            // Every single quote becomes a double quote, so no field text can hold an apostrophe;
            // camelCase names still bind because the host reads JSON case-insensitively.
            return ("{" + string.Join(",", sources.Where(s => s.Item2 != null).Select(s => $"'{s.Item1}':[{s.Item2}]")) + "}").Replace('\'', '"');
        }

        /// <summary>
        /// One sample taken the given seconds after the start, with the given fields in single-quoted JSON
        /// </summary>
        private static string At(int second, params string[] fields) =>
            $"{{'timestamp':'{Start.AddSeconds(second):O}','data':{{{string.Join(",", fields)}}}}}";

        /// <summary>
        /// Every process sample made here has product name App, and the version defaults to "1".
        /// </summary>
        private static string Process(string path, string version = "1") => $"'productName':'App','productVersion':'{version}','modulePath':'{path}'";

        private static string Sample(string path, int second, string fields) => At(second, Process(path), fields);

        /// <summary>
        /// Single throws when no result, or more than one, has this image path, so each lookup also
        /// checks that the path is unique.
        /// </summary>
        private static ApplicationAnalysis Of(List<AnalysisDatatypeItem<ApplicationAnalysis>> results, string path) =>
            results.Single(r => r.Data.ImagePath == path).Data;

        [Fact]
        public void AllApplicationsGiveOneResultEachWithEveryField()
        {
            // For /a, CPU is (3+9)/(60+60) = 10%, paged memory (1000+3000)/2 = 2000, disk 10×60 +
            // 20×60 = 1800, network 5+7+1+2 = 15, and running time is the 60 s growth of elapsed
            // time.
            var results = Run(Input(
                string.Join(",",
                    Sample("/a", 0, "'processId':1,'elapsedTimeInSeconds':100,'processorTimeInSeconds':3,'samplingIntervalInSeconds':60,'pagedPoolBytes':1000,'poolNonpagedBytes':200,'workingSetPrivateInBytes':10,'dataBytesPerSec':10,'networkReceivedTotalInBytes':5,'networkSentTotalInBytes':7"),
                    Sample("/a", 60, "'processId':1,'elapsedTimeInSeconds':160,'processorTimeInSeconds':9,'samplingIntervalInSeconds':60,'pagedPoolBytes':3000,'poolNonpagedBytes':400,'workingSetPrivateInBytes':30,'dataBytesPerSec':20,'networkReceivedTotalInBytes':1,'networkSentTotalInBytes':2"),
                    Sample("/b", 0, "'processorTimeInSeconds':1,'samplingIntervalInSeconds':10")),
                At(0, "'productName':'App','productVersion':'1','fullExeName':'/a','totalOnFocusDurationInSeconds':30"),
                At(0, "'faultingProcessProductName':'App','appVersion':'1','faultingProcessName':'/a'"),
                At(0, "'faultingProcessProductName':'App','appVersion':'1','applicationPath':'/a'")));

            Assert.Equal(2, results.Count);
            // Item ids are derived per application rather than taken from the path.
            Assert.All(results, r => Assert.Matches("^Application_[0-9A-F]{32}$", r.ItemId.ToString()));
            // With strict set, every property of the /a result must equal the expected value, so
            // all thirteen fields have to be filled.
            Assert.Equivalent(new ApplicationAnalysis
            {
                Name = "App", Version = "1", ImagePath = "/a", CpuUtilizationPercentage = 10,
                AveragePagedMemoryInBytes = 2000, AverageNonPagedMemoryInBytes = 300, AverageWorkingSetMemoryInBytes = 20,
                DiskIOBytes = 1800, NetworkIOBytes = 15, RunningTimeInSeconds = 60, ForegroundTimeInSeconds = 30, CrashCount = 1, FreezeCount = 1,
            }, Of(results, "/a"), strict: true);
            // /b has only CPU fields, giving 1/10 = 10%.
            Assert.Equal(10, Of(results, "/b").CpuUtilizationPercentage);
        }

        [Fact]
        public void OneApplicationIsSelectedByItsItemId()
        {
            string input = Input(Sample("/a", 0, "'processId':1") + "," + Sample("/b", 0, "'processId':2"));
            // The id of /b is read from the all-items run and fed back, so the test does not
            // depend on how ids are computed.
            string itemIdOfB = Run(input).Single(r => r.Data.ImagePath == "/b").ItemId.ToString();

            Assert.Equal("/b", Assert.Single(Run(input, new ItemId(itemIdOfB))).Data.ImagePath);
            // A well-formed id that matches no application gives an empty list, not an error.
            Assert.Empty(Run(input, new ItemId("Application_00000000000000000000000000000000")));
        }

        [Fact]
        public void SamplesAreGroupedByImagePathAndVersion()
        {
            // /a version 1, /a version 2 and an empty path are all sent; only the two versions
            // come back, and the Other foreground record still counts toward version 1, while
            // exactly one of each pair of crash and hang events is expected to count.
            var results = Run(Input(
                Sample("/a", 0, "'processId':1") + "," + At(0, Process("/a", "2"), "'processId':2") + "," + At(0, Process(""), "'processId':3"),
                At(0, "'productName':'Other','productVersion':'1','fullExeName':'/a','totalOnFocusDurationInSeconds':5"),
                At(0, "'faultingProcessProductName':'Other','faultingProcessProductVersion':'1','faultingProcessName':'/a'") + ","
                    + At(0, "'faultingProcessProductName':' ','appVersion':'1','faultingProcessName':'/a'"),
                At(0, "'faultingProcessProductName':'Other','faultingProcessProductVersion':'1','applicationPath':'/a'") + ","
                    + At(0, "'faultingProcessProductName':'App','appVersion':' ','applicationPath':'/a'")));

            // Order makes the check independent of result order.
            Assert.Equal(["1", "2"], results.Select(r => r.Data.Version).Order());
            var a = results.Single(r => r.Data.Version == "1").Data;
            Assert.Equivalent(new { Name = "App", ForegroundTimeInSeconds = 5f, CrashCount = 1, FreezeCount = 1 }, a);
        }

        [Fact]
        public void CpuIsSummedTimeOverSummedIntervalCappedAt100()
        {
            // /sum gives 12/120 = 10%, /cap gives 120/60 = 200% capped at 100, and /none has a
            // zero interval, so it must yield null rather than divide.
            var results = Run(Input(string.Join(",",
                Sample("/sum", 0, "'processorTimeInSeconds':6,'samplingIntervalInSeconds':20"),
                Sample("/sum", 0, "'processorTimeInSeconds':6,'samplingIntervalInSeconds':100"),
                Sample("/cap", 0, "'processorTimeInSeconds':120,'samplingIntervalInSeconds':60"),
                Sample("/none", 0, "'processorTimeInSeconds':5,'samplingIntervalInSeconds':0"))));

            Assert.Equal(10, Of(results, "/sum").CpuUtilizationPercentage);
            Assert.Equal(100, Of(results, "/cap").CpuUtilizationPercentage);
            Assert.Null(Of(results, "/none").CpuUtilizationPercentage);
        }

        [Fact]
        public void RunningTimeCreditsHalfOfShortGrowthAndMergesOverlaps()
        {
            // /overlap is listed out of timestamp order; process 1 spans 0–100 and process 2 spans
            // 50–150, so the expected 150 is their union, not the sum 200.
            var results = Run(Input(string.Join(",",
                Sample("/half", 0, "'processId':1,'elapsedTimeInSeconds':10"),
                Sample("/half", 300, "'processId':1,'elapsedTimeInSeconds':40"),
                Sample("/full", 0, "'processId':1,'elapsedTimeInSeconds':0"),
                Sample("/full", 300, "'processId':1,'elapsedTimeInSeconds':250"),
                Sample("/overlap", 100, "'processId':1,'elapsedTimeInSeconds':100"),
                Sample("/overlap", 0, "'processId':1,'elapsedTimeInSeconds':0"),
                Sample("/overlap", 50, "'processId':2,'elapsedTimeInSeconds':0"),
                Sample("/overlap", 150, "'processId':2,'elapsedTimeInSeconds':100"))));

            Assert.Equal(30, Of(results, "/half").RunningTimeInSeconds);
            Assert.Equal(300, Of(results, "/full").RunningTimeInSeconds);
            Assert.Equal(150, Of(results, "/overlap").RunningTimeInSeconds);
        }

        [Fact]
        public void MissingValuesAndNonPositiveFocusAreHandled()
        {
            // The paged average uses only the sample that has a value (100), disk is 1000×30 =
            // 30000, network adds 5 and 7 from different samples, and the negative focus time is
            // ignored, leaving 20.
            var a = Run(Input(
                Sample("/a", 0, "'pagedPoolBytes':100,'networkReceivedTotalInBytes':5,'dataBytesPerSec':1000,'samplingIntervalInSeconds':30") + ","
                    + Sample("/a", 0, "'networkSentTotalInBytes':7"),
                At(0, "'productName':'App','productVersion':'1','fullExeName':'/a','totalOnFocusDurationInSeconds':-10") + ","
                    + At(0, "'productName':'App','productVersion':'1','fullExeName':'/a','totalOnFocusDurationInSeconds':20"))).Single().Data;

            Assert.Equivalent(new { AveragePagedMemoryInBytes = 100UL, DiskIOBytes = 30000UL, NetworkIOBytes = 12UL, ForegroundTimeInSeconds = 20f }, a);
        }

        [Fact]
        public void MissingOrInsufficientDependenciesAreRejected()
        {
            string sample = Sample("/a", 0, "'processId':1");
            // A missing foreground, crash or hang source each fails with the same parameter name;
            // the exception type reaches the test unwrapped because the host invokes with
            // DoNotWrapExceptions.
            foreach (string input in new[] { Input(sample, foregroundInfo: null), Input(sample, crashEvents: null), Input(sample, frozeEvents: null) })
                Assert.Equal("AppAnalysisDependencies", Assert.Throws<ArgumentNullException>(() => Run(input)).ParamName);
            // An empty process array is present but holds no samples, which fails differently from
            // a missing source.
            var e = Assert.Throws<InsufficientAnalyticsDependenciesException>(() => Run(Input("")));
            Assert.Equal("Not enough ProcessInformation", e.Message);
        }
    }
}
