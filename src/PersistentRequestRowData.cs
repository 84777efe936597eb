/*
 * Single-row persistent request state at key 1, aliased as Payload for generic protobuf load and
 * save.
 */
namespace Google.Play.Games.DataStore;

public struct PersistentRequestRowData : IProtobufPayloadRowData
{
    public int PrimaryKey => 1;

    public byte[] PersistentRequestState { get; set; }

    byte[] IProtobufPayloadRowData.Payload
    {
        get => PersistentRequestState;
        set => PersistentRequestState = value;
    }
}
