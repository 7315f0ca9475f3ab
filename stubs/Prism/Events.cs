// Stand-in for Prism's event aggregator: typed events published to their subscribers.
namespace Prism.Events;

public abstract class EventBase
{
}

public class PubSubEvent<TPayload> : EventBase
{
    private readonly List<Action<TPayload>> _subscribers = [];

    /// <summary>
    /// Holds a strong reference and returns no token; Prism subscribes weakly by default and
    /// returns a SubscriptionToken.
    /// </summary>
    public void Subscribe(Action<TPayload> action)
    {
        lock (_subscribers) _subscribers.Add(action);
    }

    public void Publish(TPayload payload)
    {
        Action<TPayload>[] subscribers;
        lock (_subscribers) subscribers = _subscribers.ToArray();
        foreach (var subscriber in subscribers) subscriber(payload);
    }
}

public interface IEventAggregator
{
    TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
}

public sealed class EventAggregator : IEventAggregator
{
    private readonly Dictionary<Type, EventBase> _events = [];

    public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
    {
        lock (_events)
        {
            if (!_events.TryGetValue(typeof(TEvent), out var found))
                _events[typeof(TEvent)] = found = new TEvent();
            return (TEvent)found;
        }
    }
}
