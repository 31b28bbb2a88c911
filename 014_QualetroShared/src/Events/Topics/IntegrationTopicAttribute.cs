namespace Qualetro.Shared.Events.Topics;

/// <summary>
/// Names the platform topic (see <see cref="PlatformTopics"/>) an integration event is published on.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class IntegrationTopicAttribute : Attribute
{
    public IntegrationTopicAttribute(string topic)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(topic);
        Topic = topic;
    }

    public string Topic { get; }
}
