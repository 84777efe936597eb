/*
 * Single-row record at key 1 holding encrypted Android user state bytes.
 */
namespace Google.Play.Games.DataStore;

public struct PersistedAndroidUsersStateRowData
{
    public int PrimaryKey => 1;

    public byte[] EncryptedPersistedAndroidUsersState { get; set; }
}
