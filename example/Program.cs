// The library's caller: implements IBattlestarEnvironment over the folder named on the command
// line, saves a few records, then opens the store again and prints what it loads back.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Google.Hpe.Shared.V1;
using Google.Play.Games.DataStore;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Protobuf;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Example <folder>");
    return 2;
}

var environment = new FolderEnvironment(Directory.CreateDirectory(args[0]).FullName);

using (var store = new DataStoreImpl(environment))
{
    _ = store.SaveCredentialsAsync(new CredentialsRowData
    {
        EncryptedCredentials = Encoding.UTF8.GetBytes("secret"),
        AuthVersion = 2,
    });
    _ = store.SaveEmulatorStateAsync(new EmulatorStateRowData
    {
        DeviceId = "device-1",
        BattlestarConsistencyToken = "token-1",
    });
    _ = store.SaveLastRunTimeAsync(DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_123));
    // A settings message parsed from bytes keeps the field it does not declare (field 1 = 7).
    _ = store.SaveUserSettingsStateAsync(UserSettingsState.Parser.ParseFrom(new byte[] { 0x08, 0x07 }));
    await store.FlushAsync();
}

using (var store = new DataStoreImpl(environment))
{
    var credentials = store.LoadCredentials();
    var emulator = store.LoadEmulatorState();
    Console.WriteLine($"credentials: {Encoding.UTF8.GetString(credentials.EncryptedCredentials)}, auth version {credentials.AuthVersion}");
    Console.WriteLine($"emulator: {emulator.DeviceId}, {emulator.BattlestarConsistencyToken}");
    Console.WriteLine($"last run: {store.LoadLastRunTime():O}");
    Console.WriteLine($"user settings: {Convert.ToHexString(store.LoadUserSettingsState().ToByteArray())}");
}

return 0;

/// <summary>
/// Keeps the store's file in the folder given on the command line.
/// </summary>
sealed class FolderEnvironment(string folder) : IBattlestarEnvironment
{
    public string LocalAppDataDir => folder;
}
