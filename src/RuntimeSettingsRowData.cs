/*
 * Single-row runtime settings state at key 1, exposed as Payload, with a factory that fills in a
 * fixed default payload.
 */
namespace Google.Play.Games.DataStore;

public struct RuntimeSettingsRowData : IProtobufPayloadRowData
{
    public static byte[] CreateDefaultCreationPayload() =>
        new byte[] { 0x30, 0x01, 0x38, 0x01 };

    /// <summary>
    /// Each call gets its own fresh default array, so returned rows share no bytes.
    /// </summary>
    public static RuntimeSettingsRowData CreateDefault()
    {
        return new RuntimeSettingsRowData
        {
            RuntimeSettingsModuleState = CreateDefaultCreationPayload(),
        };
    }

    public int PrimaryKey => 1;

    public byte[] RuntimeSettingsModuleState { get; set; }

    byte[] IProtobufPayloadRowData.Payload
    {
        get => RuntimeSettingsModuleState;
        set => RuntimeSettingsModuleState = value;
    }
}
