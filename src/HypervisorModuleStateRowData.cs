/*
 * Single-row hypervisor state at key 1, exposed as Payload, with fixed creation and upgrade
 * default payloads.
 */
namespace Google.Play.Games.DataStore;

public struct HypervisorModuleStateRowData : IProtobufPayloadRowData
{
    #region Default Values

    /// <summary>
    /// Returns a new array on every call, so callers may keep or modify it freely.
    /// </summary>
    public static byte[] CreateDefaultCreationPayload()
    {
        return new byte[] { 0x20, 0x03 };
    }

    public static byte[] CreateDefaultUpgradePayload()
    {
        return new byte[] { 0x20, 0x01 };
    }
    #endregion 
    public int PrimaryKey => 1;

    public byte[] HypervisorModuleState { get; set; }

    byte[] IProtobufPayloadRowData.Payload
    {
        get => HypervisorModuleState;
        set => HypervisorModuleState = value;
    }
}
