/*
 * Single-row keystore state at key 1, exposed as Payload for generic protobuf load and save.
 */
namespace Google.Play.Games.DataStore;

public struct KeystoreStateRowData : IProtobufPayloadRowData
{
    public int PrimaryKey => 1;

    public byte[] KeystoreState { get; set; }

    byte[] IProtobufPayloadRowData.Payload
    {
        get => KeystoreState;
        set => KeystoreState = value;
    }
}
