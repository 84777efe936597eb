/*
 * Single-row user settings bytes at key 1, exposed as Payload for generic protobuf persistence.
 */
namespace Google.Play.Games.DataStore;

public struct UserSettingsRowData : IProtobufPayloadRowData
{
    public int PrimaryKey => 1;

    public byte[] UserSettingsState { get; set; }

    byte[] IProtobufPayloadRowData.Payload
    {
        get => UserSettingsState;
        set => UserSettingsState = value;
    }
}
