/*
 * Single-row crash-state record at key 1 whose Payload aliases PersistentGameplayCrashState for
 * generic protobuf load and save.
 */
namespace Google.Play.Games.DataStore;

public struct GameplayCrashRowData : IProtobufPayloadRowData
{
    public int PrimaryKey => 1;

    public byte[] PersistentGameplayCrashState { get; set; }

    byte[] IProtobufPayloadRowData.Payload
    {
        get => PersistentGameplayCrashState;
        set => PersistentGameplayCrashState = value;
    }
}
