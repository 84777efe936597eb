/*
 * Single-row snapshot module state at key 1, aliased as Payload for generic protobuf persistence.
 */
namespace Google.Play.Games.DataStore;

public struct SnapshotModuleStateRowData : IProtobufPayloadRowData
{
    public int PrimaryKey => 1;

    public byte[] SnapshotModuleState { get; set; }

    byte[] IProtobufPayloadRowData.Payload
    {
        get => SnapshotModuleState;
        set => SnapshotModuleState = value;
    }
}
