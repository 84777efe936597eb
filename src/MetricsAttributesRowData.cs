/*
 * Single-row metrics attribute bytes at key 1, exposed as Payload, with a fixed upgrade default.
 */
namespace Google.Play.Games.DataStore;

public struct MetricsAttributesRowData : IProtobufPayloadRowData
{
    /// <summary>
    /// Allocates a new array on each call.
    /// </summary>
    public static byte[] CreateDefaultUpgradePayload() =>
        new byte[] { 0x08, 0x01, 0x10, 0x01, 0x18, 0x01, 0x20, 0x01, 0x28, 0x01 };

    public int PrimaryKey => 1;

    public byte[] MetricsAttributes { get; set; }

    byte[] IProtobufPayloadRowData.Payload
    {
        get => MetricsAttributes;
        set => MetricsAttributes = value;
    }
}
