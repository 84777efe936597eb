/*
 * Tests DataStoreImpl against a real SQLite file in a fresh temporary folder for each test. Each
 * test opens the store through CreateForTest on the file path, or through the constructor with an
 * environment. It then writes through queued save methods and reads back either through the
 * store's loaders or with raw Dapper SQL on a separate connection. Reopen flushes the queue and
 * disposes the store before opening the file again, so round-trip tests check what actually
 * reached the file. The cases cover creation and seed rows, upgrading a version 46 file, wiping an
 * unknown version, write order, and behaviour after Dispose.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Protobuf;
using Xunit;

namespace Google.Play.Games.DataStore.Tests;

/// <summary>
/// xUnit constructs a new instance for every test, so each test gets its own folder, and Dispose
/// deletes it together with everything the store wrote.
/// </summary>
public sealed class DataStoreImplTests : IDisposable
{
    /// <summary>
    /// Points the store at the test folder, so the environment-based constructor writes store.db
    /// exactly where DbPath looks.
    /// </summary>
    private sealed class FolderEnvironment(string folder) : IBattlestarEnvironment
    {
        public string LocalAppDataDir => folder;
    }

    /// <summary>
    /// A protobuf row type that DataStoreImpl's table map does not list.
    /// </summary>
    private struct UnlistedRowData : IProtobufPayloadRowData
    {
        public int PrimaryKey => 1;

        /// <summary>
        /// A public Payload satisfies the interface just as an explicit one does; the test expects
        /// these calls to fail only because the store's table map does not list this type.
        /// </summary>
        public byte[] Payload { get; set; }
    }

    /// <summary>
    /// Created during construction, so the folder exists before any test opens a store; the random
    /// suffix keeps instances from sharing a file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("datastore-test").FullName;

    /// <summary>
    /// Same file name that IBattlestarEnvironment documents, so both ways of opening reach one
    /// file.
    /// </summary>
    private string DbPath => Path.Combine(_folder, "store.db");

    public void Dispose()
    {
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Skips the environment and opens on the path; each call makes a new store over the same file.
    /// </summary>
    private DataStoreImpl Open() => DataStoreImpl.CreateForTest(DbPath);

    /// <summary>
    /// Waits for the queued saves, closes the store and opens the file again.
    /// </summary>
    private async Task<DataStoreImpl> Reopen(DataStoreImpl store)
    {
        // Saves are queued and the tests do not await them, so without this flush a save still
        // pending at Dispose would fail, as SaveAfterDisposeIsLoggedAndStillCompletes shows.
        await store.FlushAsync();
        store.Dispose();
        return Open();
    }

    private void Execute(string sql)
    {
        // A separate connection, opened and closed per call, so raw SQL sees what the store wrote
        // and does not hold the file between queries.
        using var cnn = new SQLiteConnection($"Data Source={DbPath};Version=3;");
        cnn.Execute(sql);
    }

    private T Query<T>(string sql)
    {
        using var cnn = new SQLiteConnection($"Data Source={DbPath};Version=3;");
        // QuerySingle throws unless exactly one row comes back, so reads of single-row tables also
        // check that the table holds one row.
        return cnn.QuerySingle<T>(sql);
    }

    /// <summary>
    /// Counts sqlite_master entries of type table with exactly this name; a result of 1 means the
    /// table exists.
    /// </summary>
    private bool TableExists(string table) =>
        Query<long>($"SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='{table}'") == 1;

    [Fact]
    public void NewStoreThroughEnvironmentIsCreatedAtCurrentVersionWithSeedRows()
    {
        // Uses the production constructor rather than CreateForTest, so this test also checks that
        // the file lands at LocalAppDataDir/store.db.
        using var store = new DataStoreImpl(new FolderEnvironment(_folder));

        Assert.True(File.Exists(DbPath));
        // user_version holds the schema version the store writes; a new file must be at 71
        // straight away, with no later upgrade step.
        Assert.Equal(71L, Query<long>("PRAGMA user_version"));
        var credentials = store.LoadCredentials();
        Assert.Empty(credentials.EncryptedCredentials);
        Assert.Equal(0, credentials.AuthVersion);
        // Seeds are not all zero: the new GuestEventsState row is expected at 3, while credentials
        // start empty with version 0.
        Assert.Equal(3, store.LoadGuestEventsState().TombstoneProtoState);
        Assert.Equal(new byte[] { 0x20, 0x03 }, Query<byte[]>("SELECT HypervisorModuleState FROM HypervisorModuleState"));
        Assert.Equal(new byte[] { 0x30, 0x01, 0x38, 0x01 }, Query<byte[]>("SELECT RuntimeSettingsModuleState FROM RuntimeSettings"));
        Assert.Empty(Query<byte[]>("SELECT MetricsAttributes FROM MetricsAttributes"));
    }

    [Fact]
    public void Version46FileIsUpgradedKeepingItsValues()
    {
        // The tables of a version 46 store, a few of them holding values.
        var blobTables = new[] {
            ("RuntimeSettings", "RuntimeSettingsModuleState"), ("UserSettingsState", "UserSettingsState"),
            ("AppLibrary", "AppLibraryState"), ("PersistentRequestState", "PersistentRequestState"),
            ("CrashUploader", "CrashUploaderState"), ("ToastNotificationState", "ToastNotificationState"),
            ("ClientState", "ClientState"), ("PartnerTracking", "PersistentPartnerTrackingState"),
        };
        // Builds the old schema by hand. Each blob table is created with one empty row at key 1,
        // some typed tables get values, and one-column tables stand for those the upgrade drops.
        // user_version is set last, so the store reads the file as version 46.
        Execute(string.Concat(blobTables.Select(t =>
                $"CREATE TABLE {t.Item1} (PrimaryKey INTEGER NOT NULL PRIMARY KEY, {t.Item2} BLOB NOT NULL); INSERT INTO {t.Item1} VALUES (1, x'');")) + @"
            UPDATE RuntimeSettings SET RuntimeSettingsModuleState = x'0805';
            CREATE TABLE Credentials (PrimaryKey INTEGER NOT NULL PRIMARY KEY, EncryptedCredentials BLOB NOT NULL, AuthVersion INTEGER NOT NULL);
            INSERT INTO Credentials VALUES (1, x'0102', 4);
            CREATE TABLE EmulatorState (PrimaryKey INTEGER NOT NULL PRIMARY KEY, DeviceId TEXT NOT NULL,
                BattlestarConsistencyToken TEXT NOT NULL, UploadDeviceConfigToken TEXT NOT NULL);
            INSERT INTO EmulatorState VALUES (1, 'device', 'token', 'upload');
            CREATE TABLE UserDataState (PrimaryKey INTEGER NOT NULL PRIMARY KEY, UserDataSetId TEXT NOT NULL,
                AvdSerialNumber TEXT NOT NULL, UserDataConsistencyHash TEXT NOT NULL);
            INSERT INTO UserDataState VALUES (1, 'set', 'serial', 'hash');
            CREATE TABLE GuestEventsState (PrimaryKey INTEGER NOT NULL PRIMARY KEY,
                LastGuestCrashTimestampUsec BIGINT NOT NULL, TombstoneProtoState INTEGER NOT NULL DEFAULT 1);
            INSERT INTO GuestEventsState VALUES (1, 77, 2);
            CREATE TABLE GpuDriverNudgesState (PrimaryKey INTEGER);
            CREATE TABLE PerformanceCharacteristics (PrimaryKey INTEGER);
            CREATE TABLE CrashReportWatcher (PrimaryKey INTEGER);
            CREATE TABLE MultiAccountState (PrimaryKey INTEGER);
            CREATE TABLE SystemPcGameModuleState (PrimaryKey INTEGER);
            CREATE TABLE PcGameLibraryModuleState (PrimaryKey INTEGER);
            CREATE TABLE PersistentEnableGpuCheckProcessFlag (PrimaryKey INTEGER);
            PRAGMA user_version = 46;");

        // Opening runs the upgrade, so every assertion below sees the file only after it reached
        // 71.
        using var store = Open();

        Assert.Equal(71L, Query<long>("PRAGMA user_version"));
        var credentials = store.LoadCredentials();
        Assert.Equal(new byte[] { 1, 2 }, credentials.EncryptedCredentials);
        Assert.Equal(4, credentials.AuthVersion);
        var emulator = store.LoadEmulatorState();
        Assert.Equal(("device", "token"), (emulator.DeviceId, emulator.BattlestarConsistencyToken));
        Assert.Equal("serial", store.LoadUserDataState().AvdSerialNumber);
        Assert.Equal(77, store.LoadGuestEventsState().LastGuestCrashTimestampUsec);
        // The value written before the upgrade survives, so the upgrade keeps the existing
        // RuntimeSettings row rather than reseeding it.
        Assert.Equal(new byte[] { 0x08, 0x05 }, Query<byte[]>("SELECT RuntimeSettingsModuleState FROM RuntimeSettings"));
        Assert.All(new[] { "GpuDriverNudgesState", "PerformanceCharacteristics", "CrashReportWatcher", "MultiAccountState",
                "SystemPcGameModuleState", "PcGameLibraryModuleState", "PersistentEnableGpuCheckProcessFlag" },
            table => Assert.False(TableExists(table), table));
        // The upgrade removes the UploadDeviceConfigToken column while keeping DeviceId and the
        // token, which the check above confirms.
        Assert.Equal(0L, Query<long>("SELECT COUNT(*) FROM pragma_table_info('EmulatorState') WHERE name='UploadDeviceConfigToken'"));
        // Tables a version 46 file lacks; the upgrade has to create each of them.
        Assert.All(new[] { "LastSession", "GameplayCrashState", "SnapshotModuleState", "InstallIntentAttributes", "KeystoreState",
                "NexusPreRdnaDriverDownloadsState", "SystemPcGameModuleTable", "PcGameLibraryModuleTable", "DataWipeFixState",
                "BackgroundTraceUploadState" },
            table => Assert.True(TableExists(table), table));
        // These bytes differ from those a new store seeds into HypervisorModuleState, so a changed
        // seed must be checked on both paths.
        Assert.Equal(new byte[] { 0x20, 0x01 }, Query<byte[]>("SELECT HypervisorModuleState FROM HypervisorModuleState"));
        Assert.Equal(new byte[] { 0x08, 0x01, 0x10, 0x01, 0x18, 0x01, 0x20, 0x01, 0x28, 0x01 },
            Query<byte[]>("SELECT MetricsAttributes FROM MetricsAttributes"));
        // Encrypted tables added by the upgrade start with an empty blob, not a missing row.
        Assert.Empty(store.LoadPersistedAndroidUsersStateRowData().EncryptedPersistedAndroidUsersState);
        Assert.Empty(store.LoadPersistedInstancesModuleStateRowData().EncryptedPersistedInstancesModuleState);
    }

    [Fact]
    public void FileOfUnknownVersionIsWipedAndCreatedAnew()
    {
        // The store has no upgrade path from version 99, so the whole file is dropped, including
        // tables the store never declares.
        Execute("CREATE TABLE Leftover (PrimaryKey INTEGER); PRAGMA user_version = 99;");

        using var store = Open();

        Assert.Equal(71L, Query<long>("PRAGMA user_version"));
        Assert.False(TableExists("Leftover"));
        // After the wipe, loads return the seed values, as in a new file.
        Assert.Equal(0, store.LoadCredentials().AuthVersion);
    }

    [Fact]
    public async Task NamedRecordsRoundTrip()
    {
        // Not in a using block, because Reopen disposes this store itself.
        var store = Open();
        // The discarded tasks only queue the writes; the flush inside Reopen is what waits for
        // them.
        _ = store.SaveCredentialsAsync(new CredentialsRowData { EncryptedCredentials = new byte[] { 1 }, AuthVersion = 2 });
        _ = store.SaveEmulatorStateAsync(new EmulatorStateRowData { DeviceId = "device", BattlestarConsistencyToken = "token" });
        _ = store.ReplaceAppLibraryAsync(new AppLibraryRowData { AppLibraryState = new byte[] { 3 } });
        _ = store.SaveUserDataStateAsync(new UserDataStateRowData { UserDataSetId = "set", AvdSerialNumber = "serial", UserDataConsistencyHash = "hash" });
        _ = store.SaveGuestEventsStateAsync(new GuestEventsStateRowData { LastGuestCrashTimestampUsec = 5, TombstoneProtoState = 6 });
        _ = store.SaveDataWipeFixStateAsync(new DataWipeFixStateRowData { DataWipeFixState = new byte[] { 7 } });

        using var reopened = await Reopen(store);

        var credentials = reopened.LoadCredentials();
        Assert.Equal(new byte[] { 1 }, credentials.EncryptedCredentials);
        Assert.Equal(2, credentials.AuthVersion);
        var emulator = reopened.LoadEmulatorState();
        Assert.Equal(("device", "token"), (emulator.DeviceId, emulator.BattlestarConsistencyToken));
        Assert.Equal(new byte[] { 3 }, reopened.LoadAppLibrary().AppLibraryState);
        // Compared as a whole through the row type's own equality rather than field by field.
        Assert.Equal(new UserDataStateRowData { UserDataSetId = "set", AvdSerialNumber = "serial", UserDataConsistencyHash = "hash" },
            reopened.LoadUserDataState());
        var guestEvents = reopened.LoadGuestEventsState();
        Assert.Equal((5L, 6), (guestEvents.LastGuestCrashTimestampUsec, guestEvents.TombstoneProtoState));
        Assert.Equal(new byte[] { 7 }, reopened.LoadDataWipeFixState().DataWipeFixState);
    }

    [Fact]
    public async Task EncryptedBlobsRoundTrip()
    {
        var store = Open();
        _ = store.SavePersistedAccountsStateAsync(new PersistedAccountsStateRowData { EncryptedPersistedAccountsState = new byte[] { 1 } });
        _ = store.SavePersistedAndroidUsersStateAsync(new PersistedAndroidUsersStateRowData { EncryptedPersistedAndroidUsersState = new byte[] { 2 } });
        _ = store.SavePersistedInstancesModuleStateAsync(new PersistedInstancesModuleStateRowData { EncryptedPersistedInstancesModuleState = new byte[] { 3 } });
        _ = store.SavePersistedApplicationPropertiesAsync(new PersistedApplicationPropertiesRowData { EncryptedPersistedApplicationProperties = new byte[] { 4 } });

        using var reopened = await Reopen(store);

        Assert.Equal(new byte[] { 1 }, reopened.LoadPersistedAccountsStateRowData().EncryptedPersistedAccountsState);
        Assert.Equal(new byte[] { 2 }, reopened.LoadPersistedAndroidUsersStateRowData().EncryptedPersistedAndroidUsersState);
        Assert.Equal(new byte[] { 3 }, reopened.LoadPersistedInstancesModuleStateRowData().EncryptedPersistedInstancesModuleState);
        // Some loaders are only async; awaiting them here checks that they read the same rows the
        // sync loaders do.
        Assert.Equal(new byte[] { 4 }, (await reopened.LoadPersistedApplicationPropertiesRowDataAsync()).EncryptedPersistedApplicationProperties);
    }

    [Fact]
    public async Task ModuleStatesRoundTrip()
    {
        var store = Open();
        _ = store.SaveNexusPreRdnaDriverStateAsync(new NexusDriverDownloadsStateRowData { DriverRevision = 1, DriverStatus = 2 });
        _ = store.SaveSystemPcGameModuleStateAsync(new SystemPcGameModuleStateRowData { SystemPcGameModuleStateBytes = new byte[] { 3 } });
        _ = store.SavePcGameLibraryModuleStateAsync(new PcGameLibraryModuleStateRowData { PcGameLibraryModuleStateBytes = new byte[] { 4 } });
        _ = store.SaveBackgroundTraceUploadStateAsync(new BackgroundTraceUploadStateRowData { BackgroundTraceUploadState = new byte[] { 5 } });

        using var reopened = await Reopen(store);

        var driver = await reopened.LoadNexusPreRdnaDriverStateAsync();
        Assert.Equal((1, 2), (driver.DriverRevision, driver.DriverStatus));
        Assert.Equal(new byte[] { 3 }, (await reopened.LoadSystemPcGameModuleStateAsync()).SystemPcGameModuleStateBytes);
        Assert.Equal(new byte[] { 4 }, (await reopened.LoadPcGameLibraryModuleStateAsync()).PcGameLibraryModuleStateBytes);
        Assert.Equal(new byte[] { 5 }, (await reopened.LoadBackgroundTraceUploadStateAsync()).BackgroundTraceUploadState);
    }

    [Fact]
    public async Task LastRunTimeIsKeptToTheMillisecond()
    {
        using var store = Open();
        var when = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_123);

        // 4,567 ticks is less than one millisecond (10,000 ticks), so the saved value drops them
        // and reads back as exactly 1,700,000,000,123 ms.
        await store.SaveLastRunTimeAsync(when.AddTicks(4_567));

        Assert.Equal(when, store.LoadLastRunTime());
    }

    [Fact]
    public async Task UserSettingsStateKeepsTheMessageBytes()
    {
        using var store = Open();
        // Field 1 = 7, which the message does not declare and still keeps.
        var bytes = new byte[] { 0x08, 0x07 };

        // Parsing from bytes keeps the undeclared field, so comparing bytes checks that the store
        // saves the message's whole encoding.
        await store.SaveUserSettingsStateAsync(UserSettingsState.Parser.ParseFrom(bytes));

        Assert.Equal(bytes, store.LoadUserSettingsState().ToByteArray());
    }

    [Fact]
    public async Task GenericMessagesRoundTripThroughTheirRow()
    {
        using var store = Open();
        var message = UserSettingsState.Parser.ParseFrom(new byte[] { 0x08, 0x09 });

        // Goes through IDataStorePersistable and its PersistingHelper; the three loads check that
        // the generic, async and named loaders all reach the same row.
        await store.SaveAsync(message);

        Assert.Equal(message, store.Load<UserSettingsState>());
        Assert.Equal(message, await store.LoadAsync<UserSettingsState>(new CancellationTokenSource().Token));
        Assert.Equal(message, store.LoadUserSettingsState());
    }

    [Fact]
    public async Task QueuedWritesLeaveTheLastCalledValue()
    {
        using var store = Open();
        // Fifty saves are queued without awaiting; reading 50 afterwards shows the queue runs them
        // in call order and the last one wins.
        for (var i = 1; i <= 50; i++)
        {
            _ = store.SaveCredentialsAsync(new CredentialsRowData { EncryptedCredentials = new byte[] { (byte)i }, AuthVersion = i });
        }

        await store.FlushAsync();

        Assert.Equal(50, store.LoadCredentials().AuthVersion);
    }

    [Fact]
    public void LoadAfterDisposeThrows()
    {
        var store = Open();
        store.Dispose();

        // Loads run on the caller's thread, so disposal surfaces at once as an exception.
        Assert.Throws<ObjectDisposedException>(() => store.LoadCredentials());
    }

    [Fact]
    public async Task SaveAfterDisposeIsLoggedAndStillCompletes()
    {
        var store = Open();
        store.Dispose();
        var log = new StringWriter();
        var stderr = Console.Error;
        // Logger writes to Console.Error, so a StringWriter captures the line; the finally block
        // restores the real stream for later tests.
        Console.SetError(log);
        try
        {
            // The caller sees no exception: the returned task completes, and the failure shows
            // only as a log line naming the exception type.
            await store.SaveCredentialsAsync(new CredentialsRowData { EncryptedCredentials = new byte[] { 1 } });
            await store.FlushAsync();
        }
        finally
        {
            Console.SetError(stderr);
        }

        Assert.Contains("Error running persist task", log.ToString());
        Assert.Contains(nameof(ObjectDisposedException), log.ToString());
    }

    [Fact]
    public void UnlistedProtobufRowTypeFailsOnTheCallersThread()
    {
        using var store = Open();

        // Both fail synchronously. SaveRowDataAsync throws before it returns a task, which is why
        // the lambda discards the call instead of awaiting it.
        Assert.Throws<InvalidOperationException>(() => store.LoadRowData<UnlistedRowData>());
        Assert.Throws<InvalidOperationException>(() => { _ = store.SaveRowDataAsync(new UnlistedRowData()); });
    }

    [Fact]
    public void UserDataStateEmptinessAndEquality()
    {
        // IsEmpty ignores UserDataConsistencyHash: a row holding only the hash counts as empty,
        // while one with a serial does not.
        Assert.True(new UserDataStateRowData { UserDataConsistencyHash = "hash" }.IsEmpty);
        Assert.False(new UserDataStateRowData { AvdSerialNumber = "serial" }.IsEmpty);
        // The cast to the row type makes this use its == operator; null equals null, while an
        // empty instance is still not null.
        Assert.True((UserDataStateRowData)null == null);
        Assert.False(null == new UserDataStateRowData());
    }
}
