/*
 * Single-row record at key 1 holding the last run time as a long.
 */
namespace Google.Play.Games.DataStore;

public struct LastSessionRowData
{
    public int PrimaryKey => 1;
    public long LastRunTime { get; set; }
}
