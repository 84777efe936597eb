namespace Google.Play.Games.DataStore;

/// <summary>
/// Single-row record keyed at 1; the credentials are stored encrypted, as the name states.
/// </summary>
public struct CredentialsRowData
{
    public int PrimaryKey => 1;

    public byte[] EncryptedCredentials { get; set; }

    public int AuthVersion { get; set; }
}
