using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Example
{
    /// <summary>
    /// Does the host's part for the analyzer plug-in: loads it, reads its samples from JSON and runs its analysis
    /// </summary>
    public static class Host
    {
        private static readonly JsonSerializerOptions InputOptions = new() { PropertyNameCaseInsensitive = true };
        private static readonly JsonSerializerOptions OutputOptions = new() { WriteIndented = true, Converters = { new ItemIdText() } };

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- INPUT.json [ITEM_ID]");
                return 2;
            }
            try
            {
                object results = Analyze(File.ReadAllText(args[0]), args.Length > 1 ? new ItemId(args[1]) : ItemId.All);
                Console.WriteLine(JsonSerializer.Serialize(results, OutputOptions));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{e.GetType().FullName}: {e.Message}");
                return 1;
            }
        }

        /// <summary>
        /// Loads the plug-in, reads the samples from JSON and runs the analysis for the item over the whole time range
        /// </summary>
        /// <param name="json">Object whose properties are the parameters of the plug-in's dependencies record</param>
        /// <param name="itemId">All applications or one</param>
        /// <returns>What the analysis returned</returns>
        public static object Analyze(string json, ItemId itemId)
        {
            Type pluginType = Assembly.Load("ApplicationAnalyzer").GetTypes().Single(t => t.IsDefined(typeof(DtpPluginAttribute)));
            var plugin = pluginType.GetCustomAttribute<DtpPluginAttribute>();
            object instance = Activator.CreateInstance(pluginType, new Agent());
            Console.Error.WriteLine($"Loaded plug-in {plugin.Name} {plugin.Id}");

            MethodInfo analysis = pluginType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.IsDefined(typeof(AnalysisMethodAttribute)));
            Type dependenciesType = analysis.GetParameters().Select(p => p.ParameterType).Single(t => t.IsDefined(typeof(AnalysisDependenciesAttribute)));
            object dependencies = JsonSerializer.Deserialize(json, dependenciesType, InputOptions);

            object[] arguments = [itemId, DateTimeOffset.MinValue, DateTimeOffset.MaxValue, dependencies, CancellationToken.None];
            return analysis.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, arguments, null);
        }

        /// <summary>
        /// Agent handed to the plug-in; the plug-in calls nothing on it
        /// </summary>
        private class Agent : IAgent { }

        /// <summary>
        /// Writes an item id as its text
        /// </summary>
        private class ItemIdText : JsonConverter<ItemId>
        {
            public override ItemId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => new(reader.GetString());
            public override void Write(Utf8JsonWriter writer, ItemId value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
        }
    }
}
