/*
 * Single-row record at key 1 holding guest crash and tombstone timestamps plus a tombstone state
 * number.
 */
namespace Google.Play.Games.DataStore;

public struct GuestEventsStateRowData
{
    public int PrimaryKey => 1;
    public long LastGuestCrashTimestampUsec { get; set; }

    public int TombstoneProtoState { get; set; }

    public long LastGuestTombstoneTimestampUsec { get; set; }
}
