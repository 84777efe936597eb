namespace Google.Play.Games.DataStore;

/// <summary>
/// Single-row client state, reached generically through the explicit Payload.
/// </summary>
public struct ClientRowData : IProtobufPayloadRowData
{
    public int PrimaryKey => 1;

    public byte[] ClientState { get; set; }

    byte[] IProtobufPayloadRowData.Payload
    {
        get => ClientState;
        set => ClientState = value;
    }
}
