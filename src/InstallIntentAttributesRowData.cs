/*
 * Single-row install intent attribute map at key 1; Payload aliases the map bytes for generic
 * protobuf persistence.
 */
namespace Google.Play.Games.DataStore;

public struct InstallIntentAttributesRowData : IProtobufPayloadRowData
{
    public int PrimaryKey => 1;

    public byte[] InstallIntentAttributesMap { get; set; }

    byte[] IProtobufPayloadRowData.Payload
    {
        get => InstallIntentAttributesMap;
        set => InstallIntentAttributesMap = value;
    }
}
