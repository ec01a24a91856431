// Stand-in for the host framework's plug-in types, which no package registry serves.
// It holds only the members that the plug-in and the example host use.

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// Agent that the host hands to each plug-in it creates
    /// </summary>
    public interface IAgent { }
}

namespace Torritix.TechHub.Common
{
    /// <summary>
    /// One collected value and the time it was collected
    /// </summary>
    public class CollectionSample<T>
    {
        public T Data { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }
}

namespace Torritix.TechHub.Common.Attributes
{
    /// <summary>
    /// Marks a class that the host loads as a plug-in
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DtpPluginAttribute(string id, string name, string description) : Attribute
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string Description { get; } = description;
    }

    /// <summary>
    /// Marks the method that the host calls to run an analysis
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AnalysisMethodAttribute : Attribute { }

    /// <summary>
    /// Marks the type that lists the data an analysis depends on
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AnalysisDependenciesAttribute : Attribute { }
}

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    /// <summary>
    /// Base of every analyzer plug-in
    /// </summary>
    public abstract class BaseAnalyzerPlugin
    {
        /// <param name="logId">Id under which the plug-in logs</param>
        protected BaseAnalyzerPlugin(string logId) { }
    }
}

namespace Torritix.TechHub.Exceptions
{
    /// <summary>
    /// Thrown when the data handed to an analysis is not enough to run it
    /// </summary>
    public class InsufficientAnalyticsDependenciesException(string message) : Exception(message) { }
}

namespace Torritix.TechHub.Metadata
{
    using Torritix.TechHub.Sdk.Common.Identifiers;

    /// <summary>
    /// One result of an analysis, for one item
    /// </summary>
    public class AnalysisDatatypeItem<T>(T data, ItemId itemId, DateTimeOffset timestamp)
    {
        public T Data { get; } = data;
        public ItemId ItemId { get; } = itemId;
        public DateTimeOffset Timestamp { get; } = timestamp;
    }
}

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    /// <summary>
    /// Identifier of an analysed item; two identifiers of the same text are equal
    /// </summary>
    public sealed record ItemId(string Value)
    {
        /// <summary>
        /// Identifier that stands for all items
        /// </summary>
        public static readonly ItemId All = new("All");

        public bool IsAll => this == All;

        public override string ToString() => Value;
    }
}
