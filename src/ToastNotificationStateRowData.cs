/*
 * Single-row toast notification state at key 1; Payload aliases ToastNotificationState so generic
 * protobuf persistence can handle it.
 */
namespace Google.Play.Games.DataStore;

public struct ToastNotificationStateRowData : IProtobufPayloadRowData
{
    public int PrimaryKey => 1;

    public byte[] ToastNotificationState { get; set; }

    byte[] IProtobufPayloadRowData.Payload
    {
        get => ToastNotificationState;
        set => ToastNotificationState = value;
    }
}
