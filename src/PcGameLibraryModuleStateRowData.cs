/*
 * Single-row record at key 1 holding raw game library module bytes.
 */
namespace Google.Play.Games.DataStore;

public struct PcGameLibraryModuleStateRowData
{
    public int PrimaryKey => 1;

    public byte[] PcGameLibraryModuleStateBytes { get; set; }
}
