/*
 * Single-row record: a raw byte state stored under fixed key 1.
 */
namespace Google.Play.Games.DataStore;

public struct DataWipeFixStateRowData
{
    public int PrimaryKey => 1;

    public byte[] DataWipeFixState { get; set; }
}
