namespace Google.Play.Games.DataStore;

/// <summary>
/// Single-row record keyed at 1, holding the app library state bytes.
/// </summary>
public struct AppLibraryRowData
{
    public int PrimaryKey => 1;

    public byte[] AppLibraryState { get; set; }
}
