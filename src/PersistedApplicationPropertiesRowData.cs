namespace Google.Play.Games.DataStore;

/// <summary>
/// Single-row record; the bytes are stored encrypted, as the name states.
/// </summary>
public struct PersistedApplicationPropertiesRowData
{
    /// <summary>
    /// This is always set to 1, because we only want one instance of this object, always at row 1 of the table
    /// </summary>
    public int PrimaryKey => 1;

    public byte[] EncryptedPersistedApplicationProperties { get; set; }
}
