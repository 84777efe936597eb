/*
 * Single-row record at key 1 holding multi-account state as raw bytes.
 */
namespace Google.Play.Games.DataStore;

public struct MultiAccountStateRowData
{
    public int PrimaryKey => 1;

    public byte[] MultiAccountState { get; set; }
}
