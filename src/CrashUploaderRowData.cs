namespace Google.Play.Games.DataStore;

/// <summary>
/// Single-row crash uploader state, reached generically through the explicit Payload.
/// </summary>
public struct CrashUploaderRowData : IProtobufPayloadRowData
{
    public int PrimaryKey => 1;

    public byte[] CrashUploaderState { get; set; }

    byte[] IProtobufPayloadRowData.Payload
    {
        get => CrashUploaderState;
        set => CrashUploaderState = value;
    }
}
