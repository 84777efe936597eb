/*
 * Contract letting generic code store any row's serialized bytes under its key.
 */
namespace Google.Play.Games.DataStore;

public interface IProtobufPayloadRowData
{
    int PrimaryKey { get; }

    byte[] Payload { get; set; }
}
