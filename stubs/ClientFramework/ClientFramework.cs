// Stand-in for the Client Framework agent's SDK: the plugin attributes, the plugin description, the agent and its
// log as a plugin sees them, and a plain agent that writes its plugins' logs to standard error.
using System;

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginInfoAttribute : Attribute
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DescriptorAttribute : Attribute
    {
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublisherAttribute : Attribute
    {
        public string Name { get; set; }
        public string Website { get; set; }
        public string Support { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublishedInterfaceAttribute : Attribute
    {
        public Type Interface { get; }

        public PublishedInterfaceAttribute(Type publishedInterface)
        {
            Interface = publishedInterface;
        }
    }
}

namespace Torritix.Client.Framework.Common
{
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginDescription { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgentLog
    {
        void Info(string message);
    }

    public interface IAgent
    {
        IAgentLog CreateLog(string name);
    }

    /// <summary>
    /// The agent as a host program runs it: each plugin's log goes to standard error.
    /// </summary>
    public class Agent : IAgent
    {
        public IAgentLog CreateLog(string name) => new ConsoleLog(name);

        private sealed class ConsoleLog : IAgentLog
        {
            private readonly string _Name;

            public ConsoleLog(string name)
            {
                _Name = name;
            }

            public void Info(string message) => Console.Error.WriteLine("[{0}] {1}", _Name, message);
        }
    }
}
