namespace FireRender.Types.Events
{
    /// <summary>
    /// Passes messages from publishers to subscribers. A subscriber receives every message of type
    /// T for each IEventHandler&lt;T&gt; it implements.
    /// </summary>
    public interface IEventAggregator
    {
        void Subscribe(object subscriber);

        void Unsubscribe(object subscriber);

        void Publish<T>(T message);
    }

    public interface IEventHandler<T>
    {
        void Handle(T message);
    }
}
