using Google.Hpe.Utils;
using Google.Protobuf;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.DataStore
{
    /// <summary>
    /// Provides helper methods for loading and saving data store protos in a type-safe manner.
    /// </summary>
    /// <typeparam name="T">The type of the protobuf message.</typeparam>
    public abstract class PersistingHelper<T> where T : IMessage<T>
    {
        /// <summary>
        /// The private protected constructor limits subclasses to this assembly, so
        /// PersistingHelper&lt;T, TRowData&gt; stays the only implementation.
        /// </summary>
        private protected PersistingHelper()
        {
        }

        internal abstract T LoadFrom(DataStoreImpl dataStore);

        internal abstract Task<T> LoadFromAsync(DataStoreImpl dataStore, CancellationToken ct = default);

        internal abstract Task SaveToAsync(DataStoreImpl dataStore, T message, CancellationToken ct = default);
    }

    /// <summary>
    /// Provides helper methods for loading and saving data store protos in a type-safe manner.
    /// </summary>
    /// <typeparam name="T">The type of the protobuf message.</typeparam>
    /// <typeparam name="TRowData">The type of the row data struct that holds the payload.</typeparam>
    public sealed class PersistingHelper<T, TRowData> : PersistingHelper<T> where T : IMessage<T> where TRowData : struct, IProtobufPayloadRowData
    {
        /// <summary>
        /// Row types are structs, so LoadRowData returns a value, never null. Only its Payload can
        /// be null.
        /// </summary>
        private readonly MessageParser<T> _messageParser;

        /// <summary>
        /// Initializes a new instance of the <see cref="PersistingHelper{T, TRowData}"/> class.
        /// </summary>
        /// <param name="messageParser">The parser for the message payload.</param>
        public PersistingHelper(MessageParser<T> messageParser)
        {
            _messageParser = Require.NotNull(messageParser);
        }

        internal override T LoadFrom(DataStoreImpl dataStore)
        {
            var rowData = dataStore.LoadRowData<TRowData>();
            // A null payload, for example a row never saved, is parsed as zero bytes and yields a
            // message with every field at its default.
            return _messageParser.ParseFrom(rowData.Payload ?? Array.Empty<byte>());
        }

        internal override async Task<T> LoadFromAsync(DataStoreImpl dataStore, CancellationToken ct = default)
        {
            var rowData = await dataStore.LoadRowDataAsync<TRowData>(ct);
            // Same null handling as LoadFrom, so the sync and async loads give the same result for
            // a missing row.
            return _messageParser.ParseFrom(rowData.Payload ?? Array.Empty<byte>());
        }

        internal override async Task SaveToAsync(DataStoreImpl dataStore, T message, CancellationToken ct = default)
        {
            // A new row always gets PrimaryKey 1 from its getter, so this overwrites the single
            // row. Fields outside Payload are not set.
            var rowData = new TRowData { Payload = message.ToByteArray() };

            await dataStore.SaveRowDataAsync(rowData, ct);
        }
    }
}
