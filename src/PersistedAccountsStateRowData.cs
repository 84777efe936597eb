/*
 * Single-row record at key 1 holding encrypted persisted account bytes.
 */
namespace Google.Play.Games.DataStore;

public struct PersistedAccountsStateRowData
{
    public int PrimaryKey => 1;

    public byte[] EncryptedPersistedAccountsState { get; set; }
}
