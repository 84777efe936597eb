using Google.Protobuf;
namespace Google.Play.Games.DataStore;

/// <summary>
/// Provides helpers for loading and saving <see cref="IDataStore"/>-persistable messages. 
/// </summary>
public interface IDataStorePersistable<T> : IMessage<T> where T : IMessage<T>, IDataStorePersistable<T>
{
    /// <summary>
    /// The helper binds the message type to its row type. The store has no other mapping, so each
    /// persistable message must return one here.
    /// </summary>
    PersistingHelper<T> PersistingHelper { get; }
}
