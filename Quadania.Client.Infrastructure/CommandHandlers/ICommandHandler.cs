namespace Quadania.Client.Infrastructure.CommandHandlers
{
    /// <summary>
    /// One implementation per command type; SubscriberService logs and swallows whatever Handle
    /// throws.
    /// </summary>
    public interface ICommandHandler<T>
    {
        void Handle(T command);
    }
}
