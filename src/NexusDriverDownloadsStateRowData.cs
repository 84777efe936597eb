namespace Google.Play.Games.DataStore;

/// <summary>
/// Single-row record keyed at 1; both values are stored as plain ints.
/// </summary>
public struct NexusDriverDownloadsStateRowData
{
    /// <summary>
    /// The single primary key is used for all queries
    /// </summary>
    public int PrimaryKey => 1;

    /// <summary>
    /// This field holds the driver revision 
    /// </summary>
    public int DriverRevision { get; set; }

    /// <summary>
    /// The driver status as carried by the DriverStates proto
    /// </summary>
    public int DriverStatus { get; set; }
}
