/*
 * Class pairing a package name with raw install bytes, without a PrimaryKey.
 */
namespace Google.Play.Games.DataStore;

public class UserInitiatedInstallRowData
{
    public string PackageName { get; set; }

    public byte[] UserInitiatedInstall { get; set; }
}
