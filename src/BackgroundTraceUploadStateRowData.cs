namespace Google.Play.Games.DataStore;

/// <summary>
/// Single-row record keyed at 1, holding raw background trace upload state bytes.
/// </summary>
public struct BackgroundTraceUploadStateRowData
{
    public int PrimaryKey => 1;

    public byte[] BackgroundTraceUploadState { get; set; }
}
