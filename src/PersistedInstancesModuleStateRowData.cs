/*
 * Single-row record at key 1 holding encrypted instances module state bytes.
 */
namespace Google.Play.Games.DataStore;

public struct PersistedInstancesModuleStateRowData
{
    public int PrimaryKey => 1;

    public byte[] EncryptedPersistedInstancesModuleState { get; set; }
}
