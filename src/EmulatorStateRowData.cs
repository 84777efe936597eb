/*
 * Single-row record at key 1 pairing a device ID with a consistency token.
 */
namespace Google.Play.Games.DataStore;

public struct EmulatorStateRowData
{
    public int PrimaryKey => 1;

    public string DeviceId { get; set; }

    public string BattlestarConsistencyToken { get; set; }
}
