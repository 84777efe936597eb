/*
 * Single-row partner tracking state at key 1; Payload reads and writes
 * PersistentPartnerTrackingState for generic protobuf persistence.
 */
namespace Google.Play.Games.DataStore;

public struct PartnerTrackingRowData : IProtobufPayloadRowData
{
    public int PrimaryKey => 1;

    public byte[] PersistentPartnerTrackingState { get; set; }

    byte[] IProtobufPayloadRowData.Payload
    {
        get => PersistentPartnerTrackingState;

        set => PersistentPartnerTrackingState = value;
    }
}
