using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Protobuf;

namespace Google.Play.Games.DataStore {
    /// <summary>
    /// An implementation of IDataStore that uses SQLite internally.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class is thread-safe, but is suitable only for single-process applications, since it's
    /// trying to write to the disk directly, with no cross-process coordination. The cleanest solution is to
    /// only have one copy of the service running at a time.
    /// </para>
    /// <para>
    /// This class follows SQLite's thread-safety model, which is that concurrent operations on
    /// the same connection are not allowed, so the way
    /// concurrency works is different here. Read operations get a fresh connection to the database,
    /// and so don't conflict with each other or write operations.
    /// </para>
    /// <para>
    /// Write operations are all persisted on a background thread, so they don't conflict with
    /// reads, but they do conflict with each other, and with disposal operations.  <see cref="IDataStore.SaveAsync{T}(T, System.Threading.CancellationToken)"/> and friends are the obvious example,
    /// but also <see cref="FlushAsync"/> and <see cref="Dispose"/>.
    /// </para>
    /// </remarks>
    public sealed class DataStoreImpl : IDataStore, IDisposable {
        /// <summary>
        /// Container for table info, so mapping from message types to tables is constant across versions.
        /// </summary>
        private readonly record struct ProtobufTableInfo(string TableName, string ColumnName) {
            public string UpdateSql => $"UPDATE {TableName} SET {ColumnName}=@{ColumnName} WHERE PrimaryKey=@PrimaryKey";
        }

        public const int CurrentDatabaseVersion = 71;

        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Maps each protobuf-payload row type to the table and column that its Create method
        /// defines. LoadRowData, LoadRowDataAsync and SaveRowDataAsync build their SQL only from
        /// these pairs. A new payload type must be added here with names that match its CREATE
        /// TABLE.
        /// </summary>
        private static readonly IReadOnlyDictionary<Type, ProtobufTableInfo> _protobufTableInfos =
            new Dictionary<Type, ProtobufTableInfo> {
                { typeof(RuntimeSettingsRowData), new ProtobufTableInfo("RuntimeSettings", "RuntimeSettingsModuleState")},
                { typeof(UserSettingsRowData), new ProtobufTableInfo("UserSettingsState", "UserSettingsState")},
                { typeof(PersistentRequestRowData), new ProtobufTableInfo("PersistentRequestState", "PersistentRequestState")},
                { typeof(CrashUploaderRowData), new ProtobufTableInfo("CrashUploader", "CrashUploaderState")},
                { typeof(ToastNotificationStateRowData), new ProtobufTableInfo("ToastNotificationState", "ToastNotificationState")},
                { typeof(ClientRowData), new ProtobufTableInfo("ClientState", "ClientState")},
                { typeof(PartnerTrackingRowData), new ProtobufTableInfo("PartnerTracking", "PersistentPartnerTrackingState")},
                { typeof(GameplayCrashRowData), new ProtobufTableInfo("GameplayCrashState", "PersistentGameplayCrashState")},
                { typeof(HypervisorModuleStateRowData), new ProtobufTableInfo("HypervisorModuleState","HypervisorModuleState")},
                { typeof(SnapshotModuleStateRowData), new ProtobufTableInfo("SnapshotModuleState","SnapshotModuleState")},
                { typeof(InstallIntentAttributesRowData), new ProtobufTableInfo("InstallIntentAttributes","InstallIntentAttributesMap")},
                { typeof(MetricsAttributesRowData), new ProtobufTableInfo("MetricsAttributes","MetricsAttributes")},
                { typeof(KeystoreStateRowData), new ProtobufTableInfo("KeystoreState","KeystoreState")},
            };

        /// <summary>
        /// Every generic row-data method starts here. The lookup is keyed on the exact closed type,
        /// so a row type without an entry reaches Check.True with found set to false, and the
        /// message names the missing type.
        /// </summary>
        private static ProtobufTableInfo GetProtobufTableInfo<TRowData>() {
            var found = _protobufTableInfos.TryGetValue(typeof(TRowData), out var tableInfo);
            Check.True(found, $"No table mapping registered for type {typeof(TRowData).FullName}");
            return tableInfo;
        }

        // We use a single connection, created in the constructor, and store it here.
        private SQLiteConnection _dbConnection;

        /// <summary>
        /// Each SingleRowTable field holds the write chain for one table. Saves to the same table
        /// run one after another in call order. Saves to different fields are chained on their own,
        /// so their order relative to each other is not fixed.
        /// </summary>
        private readonly SingleRowTable<AppLibraryRowData> _appLibraryModuleStateTable = new SingleRowTable<AppLibraryRowData>();
        private readonly SingleRowTable<CredentialsRowData> _credentialsRowDataTable = new SingleRowTable<CredentialsRowData>();
        private readonly SingleRowTable<EmulatorStateRowData> _emulatorStateRowDataTable = new SingleRowTable<EmulatorStateRowData>();
        private readonly SingleRowTable<GuestEventsStateRowData> _guestEventsStateRowDataTable = new SingleRowTable<GuestEventsStateRowData>();
        private readonly SingleRowTable<UserDataStateRowData> _userDataStateRowDataTable = new SingleRowTable<UserDataStateRowData>();

        /// <summary>
        /// FlushAsync lists these fields one by one, so a new SingleRowTable field has to be added
        /// there as well, or its pending writes are not awaited.
        /// </summary>
        private readonly SingleRowTable<LastSessionRowData> _lastSessionTable = new SingleRowTable<LastSessionRowData>();
        private readonly SingleRowTable<PersistedAccountsStateRowData> _persistedAccountsStateTable = new SingleRowTable<PersistedAccountsStateRowData>();
        private readonly SingleRowTable<PersistedAndroidUsersStateRowData> _persistedAndroidUsersStateTable = new SingleRowTable<PersistedAndroidUsersStateRowData>();
        private readonly SingleRowTable<PersistedInstancesModuleStateRowData> _persistedInstancesModuleStateTable = new SingleRowTable<PersistedInstancesModuleStateRowData>();
        private readonly SingleRowTable<PersistedApplicationPropertiesRowData> _persistedApplicationPropertiesTable = new SingleRowTable<PersistedApplicationPropertiesRowData>();

        private readonly SingleRowTable<NexusDriverDownloadsStateRowData> _preRdnaNexusStateRowDataTable = new SingleRowTable<NexusDriverDownloadsStateRowData>();
        private readonly SingleRowTable<SystemPcGameModuleStateRowData> _systemPcGameModuleStateTable = new SingleRowTable<SystemPcGameModuleStateRowData>();
        private readonly SingleRowTable<PcGameLibraryModuleStateRowData> _pcGameLibraryModuleStateTable = new SingleRowTable<PcGameLibraryModuleStateRowData>();
        private readonly SingleRowTable<DataWipeFixStateRowData> _dataWipeFixStateTable = new SingleRowTable<DataWipeFixStateRowData>();
        private readonly SingleRowTable<BackgroundTraceUploadStateRowData> _backgroundTraceUploadStateTable = new SingleRowTable<BackgroundTraceUploadStateRowData>();

        /// <summary>
        /// This holds the write chains for the protobuf-payload tables, created lazily with one
        /// chain per row type on the first SaveRowDataAsync for that type. FlushAsync takes its
        /// values as a group, so these tables need no field of their own.
        /// </summary>
        private readonly ConcurrentDictionary<Type, SingleRowTable<IProtobufPayloadRowData>> _protobufTables =
            new ConcurrentDictionary<Type, SingleRowTable<IProtobufPayloadRowData>>();
        /// <summary>
        /// Caches one PersistingHelper per persistable type. The value is stored as object because
        /// the helpers are generic over different T, and GetPersistingHelper casts it back.
        /// </summary>
        private readonly ConcurrentDictionary<Type, object> _persistingHelpers = new ConcurrentDictionary<Type, object>();

        /// <summary>
        /// Creates a DataStoreImpl whose database file lives in the LocalAppDataDir of the supplied environment.
        /// </summary>
        public DataStoreImpl(IBattlestarEnvironment battlestarEnvironment) : this(Path.Combine(battlestarEnvironment.LocalAppDataDir, "store.db")) { }

        /// <summary>
        /// Construct a new Data Store that saves its data to an SQLite database at the supplied path.
        /// It's expected that only one instance of this class will open a given file at any time - SQLite connections
        /// are not generally safe over simultaneous readers/writers, even with WAL mode, and certainly not on Windows.
        /// </summary>
        internal DataStoreImpl(string dbFilePath) {
            // This connection is the template for every per-call connection, and OpenDatabase
            // keeps it open until Dispose. Version=3 selects the SQLite 3 file format in
            // System.Data.SQLite's connection string.
            _dbConnection = new SQLiteConnection($"Data Source={dbFilePath};Version=3;");
            // The first attempt may wipe an unrecognized file. The retry inside OpenDatabase
            // passes false, so the wipe can happen at most once per construction.
            OpenDatabase(shouldWipeOnUnrecognizedVersion: true);
        }

        /// <summary>
        /// Builds the store directly from a file path, through the same internal constructor, so
        /// tests can point it at a file of their own.
        /// </summary>
        public static DataStoreImpl CreateForTest(String dbFilePath) {
            return new DataStoreImpl(dbFilePath);
        }

        /// <summary>
        /// Brings the file to CurrentDatabaseVersion in one transaction: it reads user_version,
        /// runs the matching create or upgrade path, writes the new version and commits. If any
        /// step throws, the transaction is disposed without a commit, so the stored version and
        /// those changes roll back. Only an unrecognized version goes to the upgradeFailed label
        /// below.
        /// </summary>
        private void OpenDatabase(bool shouldWipeOnUnrecognizedVersion) {
            // The connection stays open after this method returns. GetNewConnection builds its
            // clones from it, and Dispose releases it.
            _dbConnection.Open();

            try {
                // The create or upgrade work and the version stamp share this transaction, so a
                // crash between steps can't leave a new version number on an old schema.
                using (var trans = _dbConnection.BeginTransaction()) {
                    long existingDbVersion = _dbConnection.ExecuteScalar<long>("PRAGMA user_version", transaction: trans);

                    // This is logged on every open, including when the stored version already
                    // equals the current one.
                    _log.Info($"Create/upgrade db from v{existingDbVersion} to v{CurrentDatabaseVersion}.");

                    // Handle a given version, stepping up through 'upgrade' functions until we've caught up.
                    // For simplicity, we take the hit of looking up the migration/create functions by switch
                    // statement, even though binary search might well be faster because they'll presumably
                    // switch back out to function tables anyway. Unless some of these functions are inlined,
                    // at which point, this might be the most optimal way because we can avoid loading, resolving
                    // and jumping to the functions.
                    switch (existingDbVersion) {
                        // Version 0 means no schema has ever been stamped, so all current tables
                        // are built directly and no upgrade steps run.
                        case 0:
                            // DB doesn't exist yet - create it at the current version
                            CreateV71Database(trans);
                            break;
                        // Versions 45 and 46 share one path, so a version-45 file gets the same
                        // 46-to-47 step. Versions below 45 are not listed and go to default.
                        case 45:
                        case 46:
                            UpgradeFromV46ToV47(trans);

                            // fall through
                            goto case 47;
                        // From here on, each case runs one step and jumps to the next. A file at
                        // version 50, for example, runs the steps for 50→51, 51→52 and so on
                        // through 70→71, and only then reaches the version stamp.
                        case 47:
                            UpgradeFromV47ToV48(trans);

                            // fall through
                            goto case 48;
                        case 48:
                            UpgradeFromV48ToV49(trans);

                            // fall through
                            goto case 49;
                        case 49:
                            UpgradeFromV49ToV50(trans);

                            // fall through
                            goto case 50;
                        case 50:
                            UpgradeFromV50ToV51(trans);

                            // fall through
                            goto case 51;
                        case 51:
                            UpgradeFromV51ToV52(trans);

                            // fall through
                            goto case 52;
                        case 52:
                            UpgradeFromV52ToV53(trans);

                            // fall through
                            goto case 53;
                        case 53:
                            UpgradeFromV53ToV54(trans);

                            // fall through
                            goto case 54;
                        case 54:
                            UpgradeFromV54ToV55(trans);

                            // fall through
                            goto case 55;
                        case 55:
                            UpgradeFromV55ToV56(trans);

                            // fall through
                            goto case 56;
                        case 56:
                            UpgradeFromV56ToV57(trans);

                            // fall through
                            goto case 57;
                        case 57:
                            UpgradeFromV57ToV58(trans);

                            // fall through
                            goto case 58;
                        case 58:
                            UpgradeFromV58ToV59(trans);

                            // fall through
                            goto case 59;
                        // The 59→60 step changes nothing, but the jump keeps the chain going, so a
                        // version-59 file still reaches 71.
                        case 59:
                            UpgradeFromV59ToV60(trans);

                            // fall through
                            goto case 60;
                        // After the 60→61 step, control jumps to case 63 and skips 61 and 62,
                        // because no separate steps exist for 61→62 or 62→63.
                        case 60:
                            UpgradeFromV60ToV61(trans);

                            // fall through
                            goto case 63;
                        // Files stamped 61, 62 or 63 all begin at the 63→64 step, since the schema
                        // needs nothing extra between those versions.
                        case 61:
                        case 62:
                        case 63:
                            UpgradeFromV63ToV64(trans);

                            goto case 64;
                        case 64:
                            UpgradeFromV64ToV65(trans);

                            // fall through
                            goto case 65;
                        // The 65→66 step is empty, and the chain passes through it to keep the
                        // version sequence whole.
                        case 65:
                            UpgradeFromV65ToV66(trans);

                            // fall through
                            goto case 66;
                        case 66:
                            UpgradeFromV66ToV67(trans);

                            // fall through
                            goto case 67;
                        case 67:
                            UpgradeFromV67ToV68(trans);

                            // fall through
                            goto case 68;
                        case 68:
                            UpgradeFromV68ToV69(trans);

                            // fall through
                            goto case 69;
                        case 69:
                            UpgradeFromV69ToV70(trans);

                            // fall through
                            goto case 70;
                        // This is the last step, so control breaks out to the version stamp
                        // instead of jumping again.
                        case 70:
                            UpgradeFromV70ToV71(trans);

                            // Fall out, done
                            break;
                        // The file is already current. It still falls through to the stamp and
                        // commit below, and those write the same version back.
                        case 71:
                            break;
                        // This catches versions 1 to 44, any version above CurrentDatabaseVersion,
                        // and negative values. Leaving the using block through the goto disposes
                        // the uncommitted transaction before the wipe logic closes the connection.
                        default:
                            goto upgradeFailed;
                    }

                    _dbConnection.Execute("PRAGMA user_version=" + CurrentDatabaseVersion, transaction: trans);
                    // Until this commit succeeds, neither the schema changes nor the new
                    // user_version are visible to other connections.
                    trans.Commit();
                    return;
                }
            }
            catch (Exception e) {
                // Errors thrown inside the try are logged and rethrown and never lead to a wipe.
                // Only the unknown-version path deletes the file. The connection is disposed
                // first, so a failed constructor does not keep the file open.
                _log.Error($"Error opening/upgrading database: {e}.");
                // Disposing here means a failed constructor does not leave the file held open. The
                // exception is then rethrown to the caller unchanged.
                _dbConnection.Dispose();
                throw;
            }

            // Reached only from the default case. The file name is read before closing, because
            // the delete and the log lines need it.
            upgradeFailed:
            var filename = _dbConnection.FileName;
            // Close and not Dispose, so the same _dbConnection object can be opened again by the
            // recursive call once the file is deleted.
            _dbConnection.Close();
            // On the first attempt the file is deleted, and the reopen finds a missing file, so it
            // reads version 0 and takes the create path. The recursive call passes false, so a
            // second unrecognized version throws here and does not loop.
            if (shouldWipeOnUnrecognizedVersion) {
                _log.Info($"Deleting maybe-corrupt database at {filename}.");
                // If the file does not exist, File.Delete returns without an error. The reopen
                // then creates the file again.
                File.Delete(filename);
                // yes, we're intentionally not catching any exception this might throw - if an attempt to wipe the DB failed, we're in terrible shape
                OpenDatabase(shouldWipeOnUnrecognizedVersion: false);
            }
            else {
                // This is the second pass: the file was just recreated and still reports an
                // unrecognized version, so the constructor fails with an IOException.
                _log.Error($"Failed to fix database issue at {filename}.");
                throw new IOException("Database " + filename + " is corrupt and cannot be fixed");
            }
        }

        /// <summary>
        /// Creates the table and seeds it with either the row that was passed in or the type's
        /// default row. CreateV71Database passes no row, so fresh files get CreateDefault.
        /// </summary>
        private static void CreateRuntimeSettingsTableV45(IDbTransaction trans, RuntimeSettingsRowData? rowData = null) {
            rowData ??= RuntimeSettingsRowData.CreateDefault();

            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE RuntimeSettings (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            RuntimeSettingsModuleState BLOB NOT NULL
          )", transaction: trans);

            // The seeded row is what later loads read through QuerySingle and what later UPDATEs
            // overwrite. Without it, loads would throw and saves would match no rows.
            conn.Execute(@"INSERT INTO RuntimeSettings (PrimaryKey, RuntimeSettingsModuleState)
            VALUES (@PrimaryKey, @RuntimeSettingsModuleState)", rowData, transaction: trans);
        }

        /// <summary>
        /// Credentials stays as separate columns and does not use the protobuf mapping, so it has
        /// its own SingleRowTable field and hand-written UPDATE in SaveCredentialsInternal.
        /// </summary>
        private static void CreateCredentialsTableV9(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE Credentials (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            EncryptedCredentials BLOB NOT NULL,
            AuthVersion INTEGER NOT NULL
          )", transaction: trans);

            // The seed has an empty byte array and AuthVersion 0. PrimaryKey comes from the row
            // type's default, and later saves must carry the same key for their UPDATE to match
            // this row.
            conn.Execute(@"INSERT INTO Credentials (PrimaryKey, EncryptedCredentials, AuthVersion)
            VALUES (@PrimaryKey, @EncryptedCredentials, @AuthVersion)",
                new CredentialsRowData() {
                    EncryptedCredentials = Array.Empty<byte>(),
                    AuthVersion = 0
                }, transaction: trans);
        }

        /// <summary>
        /// Tables in this method and the other Create methods whose suffix is 45 or lower are built
        /// only on the fresh-file path. The upgrade chain starts at 45 and never creates them, so
        /// they are expected to exist already in any older file it accepts.
        /// </summary>
        private static void CreateEmulatorStateTableV56(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE EmulatorState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            DeviceId TEXT NOT NULL,
            BattlestarConsistencyToken TEXT NOT NULL
          )", transaction: trans);

            // Both text columns are NOT NULL, so the seed uses empty strings and not nulls.
            conn.Execute(@"INSERT INTO EmulatorState (
            PrimaryKey, DeviceId, BattlestarConsistencyToken)
          VALUES (@PrimaryKey, @DeviceId, @BattlestarConsistencyToken)",
                new EmulatorStateRowData() {
                    DeviceId = "",
                    BattlestarConsistencyToken = ""
                }, transaction: trans);
        }

        /// <summary>
        /// The seed stores a serialized default UserSettingsState and not empty bytes, so the first
        /// load parses a populated message.
        /// </summary>
        private static void CreateUserSettingsStateTableV5(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE UserSettingsState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            UserSettingsState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(
                @"INSERT INTO UserSettingsState (PrimaryKey, UserSettingsState)
            VALUES (@PrimaryKey, @UserSettingsState)",
                new UserSettingsRowData() {
                    UserSettingsState = UserSettingsState.CreateDefault().ToByteArray()
                }, transaction: trans);
        }

        /// <summary>
        /// The seed uses a default-constructed UserDataStateRowData, so each text column gets
        /// whatever that type defaults it to. The column constraints need those defaults to be
        /// non-null.
        /// </summary>
        private static void CreateUserDataStateTableV17(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE UserDataState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            UserDataSetId TEXT NOT NULL,
            AvdSerialNumber TEXT NOT NULL,
            UserDataConsistencyHash TEXT NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO UserDataState (
            PrimaryKey, UserDataSetId, AvdSerialNumber, UserDataConsistencyHash
          ) VALUES (@PrimaryKey, @UserDataSetId, @AvdSerialNumber, @UserDataConsistencyHash)", new UserDataStateRowData(),
                transaction: trans);
        }

        private static void CreateAppLibraryTableV14(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE AppLibrary (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            AppLibraryState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO AppLibrary (PrimaryKey, AppLibraryState)
            VALUES (@PrimaryKey, @AppLibraryState)",
                new AppLibraryRowData() {
                    AppLibraryState = Array.Empty<byte>()
                }, transaction: trans);
        }

        /// <summary>
        /// The column declares a DEFAULT, but the seed gives TombstoneProtoState explicitly, so the
        /// inserted row takes the seed's value and not the column default.
        /// </summary>
        private static void CreateGuestEventsStateTableV43(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE GuestEventsState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            LastGuestCrashTimestampUsec BIGINT NOT NULL,
            TombstoneProtoState INTEGER NOT NULL DEFAULT 1
          )", transaction: trans);

            // LastGuestCrashTimestampUsec is left at the row type's default in the seed.
            conn.Execute(@"INSERT INTO GuestEventsState(
             PrimaryKey, LastGuestCrashTimestampUsec, TombstoneProtoState)
            VALUES (@PrimaryKey, @LastGuestCrashTimestampUsec, @TombstoneProtoState)",
                new GuestEventsStateRowData() {
                    TombstoneProtoState = 3
                }, transaction: trans);
        }

        /// <summary>
        /// IF EXISTS lets this drop succeed whether or not the older file ever had the table.
        /// </summary>
        private static void DropCrashReportWatcherTableV58(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute("DROP TABLE IF EXISTS CrashReportWatcher", transaction: trans);
        }

        private static void CreatePersistentRequestStateTableV27(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE PersistentRequestState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            PersistentRequestState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(
                @"INSERT INTO PersistentRequestState (PrimaryKey, PersistentRequestState)
            VALUES (@PrimaryKey, @PersistentRequestState)",
                new PersistentRequestRowData() {
                    PersistentRequestState = Array.Empty<byte>()
                }, transaction: trans);
        }

        private static void CreateCrashUploaderTableV30(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE CrashUploader (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            CrashUploaderState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO CrashUploader (PrimaryKey, CrashUploaderState)
            VALUES (@PrimaryKey, @CrashUploaderState)",
                new CrashUploaderRowData() {
                    CrashUploaderState = Array.Empty<byte>()
                }, transaction: trans);
        }

        private static void CreateToastNotificationStateTableV39(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE ToastNotificationState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            ToastNotificationState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(
                @"INSERT INTO ToastNotificationState (PrimaryKey, ToastNotificationState)
            VALUES (@PrimaryKey, @ToastNotificationState)",
                new ToastNotificationStateRowData() {
                    ToastNotificationState = Array.Empty<byte>()
                }, transaction: trans);
        }

        private static void CreateClientStateTableV40(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE ClientState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            ClientState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO ClientState (PrimaryKey, ClientState)
            VALUES (@PrimaryKey, @ClientState)",
                new ClientRowData() {
                    ClientState = Array.Empty<byte>()
                }, transaction: trans);
        }

        private static void CreatePartnerTrackingTableV41(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE PartnerTracking (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            PersistentPartnerTrackingState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(
                @"INSERT INTO PartnerTracking (PrimaryKey, PersistentPartnerTrackingState)
            VALUES (@PrimaryKey, @PersistentPartnerTrackingState)",
                new PartnerTrackingRowData() {
                    PersistentPartnerTrackingState = Array.Empty<byte>()
                }, transaction: trans);
        }

        /// <summary>
        /// The seed stamps the current time in Unix milliseconds, so a fresh or newly upgraded file
        /// reports its creation moment as the last run, not the epoch.
        /// </summary>
        private static void CreateLastSessionTableV47(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE LastSession (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            LastRunTime INTEGER NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO LastSession (PrimaryKey, LastRunTime)
            VALUES (@PrimaryKey, @LastRunTime)",
                new LastSessionRowData() {
                    LastRunTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                }, transaction: trans);
        }

        /// <summary>
        /// An upgrade and a fresh create seed different payloads, and the caller's isUpgrade flag
        /// chooses which. Only UpgradeFromV47ToV48 passes true.
        /// </summary>
        private static void CreateHypervisorModuleStateTableV48(IDbTransaction trans, bool isUpgrade = false) {
            var defaultPayload = isUpgrade ? HypervisorModuleStateRowData.CreateDefaultUpgradePayload() 
                    : HypervisorModuleStateRowData.CreateDefaultCreationPayload();

            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE HypervisorModuleState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            HypervisorModuleState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO HypervisorModuleState (PrimaryKey, HypervisorModuleState)
            VALUES (@PrimaryKey, @HypervisorModuleState)",
                new HypervisorModuleStateRowData() {
                    HypervisorModuleState = defaultPayload
                }, transaction: trans);
        }

        /// <summary>
        /// This and the other payload tables created here must keep the table and column names
        /// listed in _protobufTableInfos, or SaveRowDataAsync's generated UPDATE and LoadRowData's
        /// SELECT will not find them.
        /// </summary>
        private static void CreateGameplayCrashTableV49(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE GameplayCrashState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            PersistentGameplayCrashState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO GameplayCrashState (PrimaryKey, PersistentGameplayCrashState)
            VALUES (@PrimaryKey, @PersistentGameplayCrashState)",
                new GameplayCrashRowData() {
                    PersistentGameplayCrashState = Array.Empty<byte>()
                }, transaction: trans);
        }

        private static void CreateSnapshotModuleStateTableV50(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE SnapshotModuleState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            SnapshotModuleState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO SnapshotModuleState (PrimaryKey, SnapshotModuleState)
            VALUES (@PrimaryKey, @SnapshotModuleState)",
                new SnapshotModuleStateRowData() {
                    SnapshotModuleState = Array.Empty<byte>()
                }, transaction: trans);
        }

        private static void CreatePersistedAccountsStateTableV51(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE PersistedAccountsState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            EncryptedPersistedAccountsState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO PersistedAccountsState (PrimaryKey, EncryptedPersistedAccountsState)
            VALUES (@PrimaryKey, @EncryptedPersistedAccountsState)",
                new PersistedAccountsStateRowData() {
                    EncryptedPersistedAccountsState = Array.Empty<byte>()
                }, transaction: trans);
        }

        private static void CreateInstallIntentAttributesTableV52(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE InstallIntentAttributes (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            InstallIntentAttributesMap BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO InstallIntentAttributes (PrimaryKey, InstallIntentAttributesMap)
            VALUES (@PrimaryKey, @InstallIntentAttributesMap)",
                new InstallIntentAttributesRowData() {
                    InstallIntentAttributesMap = Array.Empty<byte>()
                }, transaction: trans);
        }

        private static void CreatePersistedAndroidUsersStateTableV53(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE PersistedAndroidUsersState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            EncryptedPersistedAndroidUsersState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO PersistedAndroidUsersState (
            PrimaryKey, EncryptedPersistedAndroidUsersState)
            VALUES (@PrimaryKey, @EncryptedPersistedAndroidUsersState)",
                new PersistedAndroidUsersStateRowData() {
                    EncryptedPersistedAndroidUsersState = Array.Empty<byte>()
                }, transaction: trans);
        }

        private static void CreatePersistedInstancesModuleStateTableV54(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE PersistedInstancesModuleState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            EncryptedPersistedInstancesModuleState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO PersistedInstancesModuleState (
            PrimaryKey, EncryptedPersistedInstancesModuleState)
            VALUES (@PrimaryKey, @EncryptedPersistedInstancesModuleState)",
                new PersistedInstancesModuleStateRowData() {
                    EncryptedPersistedInstancesModuleState = Array.Empty<byte>()
                }, transaction: trans);
        }

        private static void DropPerformanceCharacteristicsTableV55(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute("DROP TABLE IF EXISTS PerformanceCharacteristics", transaction: trans);
        }

        private static void CreatePersistedApplicationPropertiesTableV57(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE PersistedApplicationProperties (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            EncryptedPersistedApplicationProperties BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO PersistedApplicationProperties (
            PrimaryKey, EncryptedPersistedApplicationProperties)
            VALUES (@PrimaryKey, @EncryptedPersistedApplicationProperties)",
                new PersistedApplicationPropertiesRowData() {
                    EncryptedPersistedApplicationProperties = Array.Empty<byte>()
                }, transaction: trans);
        }

        /// <summary>
        /// Upgraded files receive MetricsAttributesRowData.CreateDefaultUpgradePayload, while fresh
        /// files get an empty blob, again chosen by isUpgrade.
        /// </summary>
        private static void CreateMetricsAttributesTableV61(IDbTransaction trans, bool isUpgrade = false) {
            var defaultPayload = isUpgrade ? MetricsAttributesRowData.CreateDefaultUpgradePayload() 
                : Array.Empty<byte>();
            
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE MetricsAttributes (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            MetricsAttributes BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO MetricsAttributes (PrimaryKey, MetricsAttributes)
            VALUES (@PrimaryKey, @MetricsAttributes)",
                new MetricsAttributesRowData() {
                    MetricsAttributes = defaultPayload
                }, transaction: trans);
        }

        /// <summary>
        /// The table name differs from the row type's name, so the load and save methods for this
        /// type give the name NexusPreRdnaDriverDownloadsState explicitly.
        /// </summary>
        private static void CreatePreRdnaNexusStateTableV65(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE NexusPreRdnaDriverDownloadsState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            DriverRevision INTEGER NOT NULL,
            DriverStatus INTEGER NOT NULL
          )", transaction: trans);

            conn.Execute(
                @"INSERT INTO NexusPreRdnaDriverDownloadsState (
            PrimaryKey, DriverRevision, DriverStatus)
            VALUES (@PrimaryKey, @DriverRevision, @DriverStatus)",
                new NexusDriverDownloadsStateRowData {
                    DriverRevision = 0,
                    DriverStatus = 0,
                }, transaction: trans);
        }

        private static void CreateKeystoreStateTableV67(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE KeystoreState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            KeystoreState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO KeystoreState (
            PrimaryKey, KeystoreState)
            VALUES (@PrimaryKey, @KeystoreState)",
                new KeystoreStateRowData() {
                    KeystoreState = Array.Empty<byte>()
                }, transaction: trans);
        }

        /// <summary>
        /// The table name ends in Table and the column ends in StateBytes. The 67→68 step drops
        /// tables with the older names before calling this.
        /// </summary>
        private static void CreateSystemPcGameModuleTableV68(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE SystemPcGameModuleTable (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            SystemPcGameModuleStateBytes BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO SystemPcGameModuleTable (PrimaryKey, SystemPcGameModuleStateBytes)
            VALUES (@PrimaryKey, @SystemPcGameModuleStateBytes)",
                new SystemPcGameModuleStateRowData() {
                    SystemPcGameModuleStateBytes = Array.Empty<byte>()
                }, transaction: trans);
        }

        private static void CreatePcGameLibraryModuleTableV68(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE PcGameLibraryModuleTable (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            PcGameLibraryModuleStateBytes BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO PcGameLibraryModuleTable (PrimaryKey, PcGameLibraryModuleStateBytes)
            VALUES (@PrimaryKey, @PcGameLibraryModuleStateBytes)",
                new PcGameLibraryModuleStateRowData() {
                    PcGameLibraryModuleStateBytes = Array.Empty<byte>()
                }, transaction: trans);
        }

        private static void CreateDataWipeFixStateTableV69(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE DataWipeFixState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            DataWipeFixState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO DataWipeFixState (
            PrimaryKey, DataWipeFixState)
            VALUES (@PrimaryKey, @DataWipeFixState)",
                new DataWipeFixStateRowData() {
                    DataWipeFixState = Array.Empty<byte>()
                }, transaction: trans);
        }

        private static void CreateBackgroundTraceUploadStateTableV70(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute(@"CREATE TABLE BackgroundTraceUploadState (
            PrimaryKey INTEGER NOT NULL PRIMARY KEY,
            BackgroundTraceUploadState BLOB NOT NULL
          )", transaction: trans);

            conn.Execute(@"INSERT INTO BackgroundTraceUploadState (PrimaryKey, BackgroundTraceUploadState)
            VALUES (@PrimaryKey, @BackgroundTraceUploadState)",
                new BackgroundTraceUploadStateRowData() {
                    BackgroundTraceUploadState = Array.Empty<byte>()
                }, transaction: trans);
        }

        // ............................................... CURRENT VERSION SCHEMA DEFINITION ............................................
        private static void CreateV71Database(IDbTransaction trans) {
            // A fresh file must end up with the same tables as a file upgraded through every step.
            // A table added by a future upgrade step must also be created here, and anything an
            // upgrade drops must not be created. The definitions shown declare no foreign keys, so
            // the call order carries no dependency.
            CreateRuntimeSettingsTableV45(trans);
            CreateCredentialsTableV9(trans);
            CreateEmulatorStateTableV56(trans);
            CreateUserSettingsStateTableV5(trans);
            CreateUserDataStateTableV17(trans);
            CreateAppLibraryTableV14(trans);
            CreateGuestEventsStateTableV43(trans);
            CreatePersistentRequestStateTableV27(trans);
            CreateCrashUploaderTableV30(trans);
            CreateToastNotificationStateTableV39(trans);
            CreateClientStateTableV40(trans);
            CreatePartnerTrackingTableV41(trans);
            CreateLastSessionTableV47(trans);
            CreateHypervisorModuleStateTableV48(trans);
            CreateGameplayCrashTableV49(trans);
            CreateSnapshotModuleStateTableV50(trans);
            CreatePersistedAccountsStateTableV51(trans);
            CreateInstallIntentAttributesTableV52(trans);
            CreatePersistedAndroidUsersStateTableV53(trans);
            CreatePersistedInstancesModuleStateTableV54(trans);
            CreatePersistedApplicationPropertiesTableV57(trans);
            CreateMetricsAttributesTableV61(trans);
            CreatePreRdnaNexusStateTableV65(trans);
            CreateKeystoreStateTableV67(trans);
            CreatePcGameLibraryModuleTableV68(trans);
            CreateSystemPcGameModuleTableV68(trans);
            CreateDataWipeFixStateTableV69(trans);
            CreateBackgroundTraceUploadStateTableV70(trans);
        }

        /// <summary>
        /// Each upgrade step moves the schema exactly one version forward. OpenDatabase's switch
        /// calls these in order and passes the same open transaction to each.
        /// </summary>
        private static void UpgradeFromV46ToV47(IDbTransaction trans) {
            CreateLastSessionTableV47(trans);
        }

        /// <summary>
        /// isUpgrade selects the upgrade payload for rows created in files that existed before this
        /// table did.
        /// </summary>
        private static void UpgradeFromV47ToV48(IDbTransaction trans) {
            CreateHypervisorModuleStateTableV48(trans, isUpgrade: true);
        }

        /// <summary>
        /// Removes a table that no longer exists in version 49 and later, then adds the
        /// gameplay-crash table.
        /// </summary>
        private static void UpgradeFromV48ToV49(IDbTransaction trans) {
            trans.Connection.Execute("DROP TABLE IF EXISTS GpuDriverNudgesState", transaction: null);
            CreateGameplayCrashTableV49(trans);
        }

        private static void UpgradeFromV49ToV50(IDbTransaction trans) {
            CreateSnapshotModuleStateTableV50(trans);
        }

        private static void UpgradeFromV50ToV51(IDbTransaction trans) {
            CreatePersistedAccountsStateTableV51(trans);
        }

        private static void UpgradeFromV51ToV52(IDbTransaction trans) {
            CreateInstallIntentAttributesTableV52(trans);
        }

        private static void UpgradeFromV52ToV53(IDbTransaction trans) {
            CreatePersistedAndroidUsersStateTableV53(trans);
        }

        private static void UpgradeFromV53ToV54(IDbTransaction trans) {
            CreatePersistedInstancesModuleStateTableV54(trans);
        }

        private static void UpgradeFromV54ToV55(IDbTransaction trans) {
            DropPerformanceCharacteristicsTableV55(trans);
        }

        /// <summary>
        /// This removes a column from an existing table instead of rebuilding the table. The
        /// remaining DeviceId and BattlestarConsistencyToken columns match
        /// CreateEmulatorStateTableV56.
        /// </summary>
        private static void UpgradeFromV55ToV56(IDbTransaction trans) {
            trans.Connection.Execute(@"ALTER TABLE EmulatorState
            DROP COLUMN UploadDeviceConfigToken", transaction: null);
        }

        private static void UpgradeFromV56ToV57(IDbTransaction trans) {
            CreatePersistedApplicationPropertiesTableV57(trans);
        }

        private static void UpgradeFromV57ToV58(IDbTransaction trans) {
            DropCrashReportWatcherTableV58(trans);
        }

        /// <summary>
        /// This reuses the same static UPDATE helpers as the public save methods. The rows already
        /// exist from the 52→53 and 53→54 steps, so the UPDATEs find them.
        /// </summary>
        private static void UpgradeFromV58ToV59(IDbTransaction trans) {
            // Android users and instances now live encrypted at rest. We overwrite the previously unencrypted
            // data with empty payloads on schema upgrade.
            SavePersistedAndroidUsersState(trans.Connection, new PersistedAndroidUsersStateRowData() {
                EncryptedPersistedAndroidUsersState = Array.Empty<byte>()
            });
            SavePersistedInstancesModuleState(trans.Connection, new PersistedInstancesModuleStateRowData() {
                EncryptedPersistedInstancesModuleState = Array.Empty<byte>()
            });
        }

        /// <summary>
        /// No schema change for this version. The method exists so the switch has a step for each
        /// version in the chain.
        /// </summary>
        private static void UpgradeFromV59ToV60(IDbTransaction trans) {
        }

        private static void UpgradeFromV60ToV61(IDbTransaction trans) {
            CreateMetricsAttributesTableV61(trans, isUpgrade: true);
        }

        /// <summary>
        /// After this drop, no MultiAccountState table remains in files at version 64 or later, and
        /// CreateV71Database never creates it.
        /// </summary>
        private static void UpgradeFromV63ToV64(IDbTransaction trans) {
            trans.Connection.Execute("DROP TABLE IF EXISTS MultiAccountState", transaction: trans);
        }

        private static void UpgradeFromV64ToV65(IDbTransaction trans) {
            CreatePreRdnaNexusStateTableV65(trans);
        }

        /// <summary>
        /// An empty step. The parameter is deliberately not used, and the version still advances
        /// through the switch.
        /// </summary>
        private static void UpgradeFromV65ToV66(IDbTransaction unusedTrans) {
        }

        private static void UpgradeFromV66ToV67(IDbTransaction trans) {
            CreateKeystoreStateTableV67(trans);
        }

        /// <summary>
        /// Older state tables with these names are dropped before the renamed ...Table versions are
        /// created, so an upgraded file ends up matching a fresh version-71 file.
        /// </summary>
        private static void UpgradeFromV67ToV68(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute("DROP TABLE IF EXISTS SystemPcGameModuleState", transaction: trans);
            conn.Execute("DROP TABLE IF EXISTS PcGameLibraryModuleState", transaction: trans);
            CreatePcGameLibraryModuleTableV68(trans);
            CreateSystemPcGameModuleTableV68(trans);
        }

        private static void UpgradeFromV68ToV69(IDbTransaction trans) {
            CreateDataWipeFixStateTableV69(trans);
        }

        private static void UpgradeFromV69ToV70(IDbTransaction trans) {
            CreateBackgroundTraceUploadStateTableV70(trans);
        }

        /// <summary>
        /// The final step only drops a table, so version 71 adds no new table over 70.
        /// </summary>
        private static void UpgradeFromV70ToV71(IDbTransaction trans) {
            DropPersistentEnableGpuCheckProcessFlagTableV71(trans);
        }

        private static void DropPersistentEnableGpuCheckProcessFlagTableV71(IDbTransaction trans) {
            var conn = trans.Connection;
            conn.Execute("DROP TABLE IF EXISTS PersistentEnableGpuCheckProcessFlag", transaction: trans);
        }

        /// <summary>
        /// Dispose sets _dbConnection to null, so any load or queued save that reaches this point
        /// afterwards throws ObjectDisposedException. A queued save logs that exception through
        /// SingleRowTable.
        /// </summary>
        private SQLiteConnection GetNewConnection() {
            if (_dbConnection is null) {
                throw new ObjectDisposedException("Cannot open a connection because DataStoreImpl has been disposed");
            }

            // The new connection copies the shared connection's settings. Each caller owns and
            // disposes its own copy, so concurrent reads never share a connection with each other
            // or with the write chains.
            return new SQLiteConnection(_dbConnection);
        }

        /// <summary>
        /// QuerySingle throws unless exactly one row comes back, which relies on the single seeded
        /// row from CreateCredentialsTableV9.
        /// </summary>
        public CredentialsRowData LoadCredentials() {
            using var cnn = GetNewConnection();
            // IMPORTANT: keep this method in sync with the one in DataStoreReader.
            return cnn.QuerySingle<CredentialsRowData>("SELECT * FROM Credentials");
        }

        /// <summary>
        /// Returns the chained write task and does not write before returning. A LoadCredentials
        /// issued right afterwards may still see the old row until this task completes.
        /// </summary>
        public Task SaveCredentialsAsync(CredentialsRowData credentialsRowData) {
            return _credentialsRowDataTable.PersistAsync(
                credentialsRowData,
                SaveCredentialsInternal);
        }

        /// <summary>
        /// Runs on the write chain's continuation with a fresh connection. If the passed PrimaryKey
        /// does not match the stored row, the UPDATE changes nothing and raises no error.
        /// </summary>
        private void SaveCredentialsInternal(CredentialsRowData credentialsRowData) {
            using var cnn = GetNewConnection();
            cnn.Execute(@"UPDATE Credentials SET
            EncryptedCredentials=@EncryptedCredentials,
            AuthVersion=@AuthVersion
          WHERE PrimaryKey=@PrimaryKey", credentialsRowData);
        }

        public EmulatorStateRowData LoadEmulatorState() {
            using var cnn = GetNewConnection();
            // IMPORTANT: keep this method in sync with the one in DataStoreReader.
            return cnn.QuerySingle<EmulatorStateRowData>("SELECT * FROM EmulatorState");
        }

        public Task SaveEmulatorStateAsync(EmulatorStateRowData emulatorStateRowData) {
            return _emulatorStateRowDataTable.PersistAsync(
                emulatorStateRowData,
                SaveEmulatorStateInternal);
        }

        private void SaveEmulatorStateInternal(EmulatorStateRowData emulatorStateRowData) {
            using var cnn = GetNewConnection();
            cnn.Execute(@"UPDATE EmulatorState SET
            DeviceId=@DeviceId,
            BattlestarConsistencyToken=@BattlestarConsistencyToken
          WHERE PrimaryKey=@PrimaryKey", emulatorStateRowData);
        }

        public AppLibraryRowData LoadAppLibrary() {
            using var cnn = GetNewConnection();
            return LoadAppLibraryInternal(cnn);
        }

        /// <summary>
        /// Static, with an optional transaction, so it can read on any connection, inside or
        /// outside a transaction. Passing null runs the query outside any transaction.
        /// </summary>
        private static AppLibraryRowData LoadAppLibraryInternal(IDbConnection cnn, IDbTransaction trans = null) {
            // IMPORTANT: keep this method in sync with the one in DataStoreReader.
            return cnn.QuerySingle<AppLibraryRowData>("SELECT * FROM AppLibrary", transaction: trans);
        }

        /// <summary>
        /// Replaces the entire AppLibraryState blob. Successive calls apply in the order they were
        /// made, because each one is chained onto the previous write for this table.
        /// </summary>
        public Task ReplaceAppLibraryAsync(AppLibraryRowData appLibraryRowData) {
            return _appLibraryModuleStateTable.PersistAsync(appLibraryRowData, ReplaceAppLibraryInternal);
        }

        /// <summary>
        /// The instance overload opens the connection, and the static overload below runs the SQL,
        /// so the UPDATE text exists only once.
        /// </summary>
        private void ReplaceAppLibraryInternal(AppLibraryRowData appLibraryRowData) {
            using var cnn = GetNewConnection();
            ReplaceAppLibraryInternal(cnn, appLibraryRowData);
        }

        private static void ReplaceAppLibraryInternal(IDbConnection cnn, AppLibraryRowData rowData,
                IDbTransaction trans = null) {
            cnn.Execute(@"UPDATE AppLibrary
          SET AppLibraryState=@AppLibraryState
          WHERE PrimaryKey=@PrimaryKey", rowData,
                transaction: trans);
        }

        /// <summary>
        /// Goes through the generic protobuf path and not a hand-written SELECT, using
        /// UserSettingsRowData's mapping to the UserSettingsState table.
        /// </summary>
        public UserSettingsState LoadUserSettingsState() {
            var userSettings = LoadRowData<UserSettingsRowData>();

            // A null blob is treated as empty bytes. Protobuf parses empty input as a message with
            // every field at its default, so this returns a usable object and not an exception.
            return UserSettingsState.Parser.ParseFrom(userSettings.UserSettingsState ?? Array.Empty<byte>());
        }

        /// <summary>
        /// The message is serialized before queuing, so changes the caller makes to
        /// userSettingsState after this call are not written.
        /// </summary>
        public Task SaveUserSettingsStateAsync(UserSettingsState userSettingsState) {
            var rowData = new UserSettingsRowData { UserSettingsState = userSettingsState.ToByteArray() };
            return SaveRowDataAsync(rowData);
        }

        public UserDataStateRowData LoadUserDataState() {
            using var cnn = GetNewConnection();
            // IMPORTANT: keep this method in sync with the one in DataStoreReader.
            return cnn.QuerySingle<UserDataStateRowData>("SELECT * FROM UserDataState");
        }

        public Task SaveUserDataStateAsync(UserDataStateRowData userDataStateRowData) {
            return _userDataStateRowDataTable.PersistAsync(
                userDataStateRowData,
                SaveUserDataStateInternal);
        }

        private void SaveUserDataStateInternal(UserDataStateRowData userDataStateRowData) {
            using var cnn = GetNewConnection();
            cnn.Execute(@"UPDATE UserDataState SET
            UserDataSetId=@UserDataSetId,
            AvdSerialNumber=@AvdSerialNumber,
            UserDataConsistencyHash=@UserDataConsistencyHash
          WHERE PrimaryKey=@PrimaryKey", userDataStateRowData);
        }

        public GuestEventsStateRowData LoadGuestEventsState() {
            using var cnn = GetNewConnection();
            // IMPORTANT: keep this method in sync with the one in DataStoreReader.
            return cnn.QuerySingle<GuestEventsStateRowData>("SELECT * FROM GuestEventsState");
        }

        public Task SaveGuestEventsStateAsync(GuestEventsStateRowData guestEventsStateRowData) {
            return _guestEventsStateRowDataTable.PersistAsync(
                guestEventsStateRowData,
                SaveGuestEventsStateInternal);
        }

        private void SaveGuestEventsStateInternal(GuestEventsStateRowData guestEventsStateRowData) {
            using var cnn = GetNewConnection();
            cnn.Execute(@"UPDATE GuestEventsState SET
            LastGuestCrashTimestampUsec=@LastGuestCrashTimestampUsec,
            TombstoneProtoState=@TombstoneProtoState
          WHERE PrimaryKey=@PrimaryKey", guestEventsStateRowData);
        }

        /// <summary>
        /// Returns the timestamp stored by SaveLastRunTimeAsync, or the creation time seeded by
        /// CreateLastSessionTableV47 if nothing has been saved yet.
        /// </summary>
        public DateTimeOffset LoadLastRunTime() {
            using var cnn = GetNewConnection();
            // IMPORTANT: keep this method in sync with the one in DataStoreReader.
            var rowData = cnn.QuerySingle<LastSessionRowData>("SELECT * FROM LastSession");

            // The column holds Unix milliseconds, so a stored 90000 comes back as 90 seconds after
            // the Unix epoch at offset zero.
            return DateTimeOffset.FromUnixTimeMilliseconds(rowData.LastRunTime);
        }

        /// <summary>
        /// Converting to Unix milliseconds drops precision below a millisecond and any offset, so a
        /// load returns the same instant at UTC offset zero.
        /// </summary>
        public Task SaveLastRunTimeAsync(DateTimeOffset when) {
            var rowData = new LastSessionRowData() {
                LastRunTime = when.ToUnixTimeMilliseconds()
            };
            // The lambda receives the queued row data and not the caller's DateTimeOffset. It
            // builds its own connection when it runs on the chain.
            return _lastSessionTable.PersistAsync(rowData, data =>
            {
                using var cnn = GetNewConnection();
                cnn.Execute(@"UPDATE LastSession
                  SET LastRunTime=@LastRunTime
                  WHERE PrimaryKey=@PrimaryKey", data);
            });
        }

        public PersistedAccountsStateRowData LoadPersistedAccountsStateRowData() {
            using var cnn = GetNewConnection();
            // IMPORTANT: keep this method in sync with the one in DataStoreReader.
            return cnn.QuerySingle<PersistedAccountsStateRowData>("SELECT * FROM PersistedAccountsState");
        }

        public Task SavePersistedAccountsStateAsync(PersistedAccountsStateRowData persistedAccountsStateRowData) {
            return _persistedAccountsStateTable.PersistAsync(persistedAccountsStateRowData, data =>
            {
                using var cnn = GetNewConnection();
                cnn.Execute(@"UPDATE PersistedAccountsState SET
                  EncryptedPersistedAccountsState=@EncryptedPersistedAccountsState
                WHERE PrimaryKey=@PrimaryKey", data);
            });
        }

        public PersistedAndroidUsersStateRowData LoadPersistedAndroidUsersStateRowData() {
            using var cnn = GetNewConnection();
            // IMPORTANT: keep this method in sync with the one in DataStoreReader.
            return cnn.QuerySingle<PersistedAndroidUsersStateRowData>("SELECT * FROM PersistedAndroidUsersState");
        }

        /// <summary>
        /// Hands the static UPDATE helper to the chain, so the same SQL also serves the 58→59
        /// upgrade step.
        /// </summary>
        public Task SavePersistedAndroidUsersStateAsync(
                PersistedAndroidUsersStateRowData persistedAndroidUsersStateRowData) {
            return _persistedAndroidUsersStateTable.PersistAsync(persistedAndroidUsersStateRowData, data =>
            {
                using var cnn = GetNewConnection();
                SavePersistedAndroidUsersState(cnn, data);
            });
        }

        /// <summary>
        /// Static and connection-based, so any open connection can run it, including the one used
        /// during schema upgrade.
        /// </summary>
        private static void SavePersistedAndroidUsersState(IDbConnection cnn, PersistedAndroidUsersStateRowData data) {
            cnn.Execute(@"UPDATE PersistedAndroidUsersState SET
            EncryptedPersistedAndroidUsersState=@EncryptedPersistedAndroidUsersState
          WHERE PrimaryKey=@PrimaryKey", data);
        }

        public PersistedInstancesModuleStateRowData LoadPersistedInstancesModuleStateRowData() {
            using var cnn = GetNewConnection();
            // IMPORTANT: keep this method in sync with the one in DataStoreReader.
            return cnn.QuerySingle<PersistedInstancesModuleStateRowData>("SELECT * FROM PersistedInstancesModuleState");
        }

        public Task SavePersistedInstancesModuleStateAsync(
                PersistedInstancesModuleStateRowData persistedInstancesModuleStateRowData) {
            return _persistedInstancesModuleStateTable.PersistAsync(persistedInstancesModuleStateRowData, data =>
            {
                using var cnn = GetNewConnection();
                SavePersistedInstancesModuleState(cnn, data);
            });
        }

        private static void SavePersistedInstancesModuleState(IDbConnection cnn,
                PersistedInstancesModuleStateRowData data) {
            cnn.Execute(@"UPDATE PersistedInstancesModuleState SET
            EncryptedPersistedInstancesModuleState=@EncryptedPersistedInstancesModuleState
          WHERE PrimaryKey=@PrimaryKey", data);
        }

        /// <summary>
        /// The query runs inside Task.Run, so opening the connection and starting the query happen
        /// off the caller's thread. The connection is disposed inside the task once the awaited
        /// query finishes.
        /// </summary>
        public Task<PersistedApplicationPropertiesRowData> LoadPersistedApplicationPropertiesRowDataAsync() {
            return Task.Run(async () =>
            {
                using var cnn = GetNewConnection();
                return await cnn.QuerySingleAsync<PersistedApplicationPropertiesRowData>(
                        "SELECT * FROM PersistedApplicationProperties");
            });
        }

        public Task SavePersistedApplicationPropertiesAsync(
                PersistedApplicationPropertiesRowData applicationPropertiesRowData) {
            return _persistedApplicationPropertiesTable.PersistAsync(applicationPropertiesRowData, data =>
            {
                using var cnn = GetNewConnection();
                cnn.Execute(@"UPDATE PersistedApplicationProperties SET
                  EncryptedPersistedApplicationProperties=@EncryptedPersistedApplicationProperties
                WHERE PrimaryKey=@PrimaryKey", data);
            });
        }

        /// <summary>
        /// Unlike the Task.Run variant above, the connection is created synchronously on the
        /// caller's thread and stays alive across the await until the query completes.
        /// </summary>
        public async Task<NexusDriverDownloadsStateRowData> LoadNexusPreRdnaDriverStateAsync() {
            using var cnn = GetNewConnection();
            return await cnn.QuerySingleAsync<NexusDriverDownloadsStateRowData>(
                    "SELECT * FROM NexusPreRdnaDriverDownloadsState");
        }

        public Task SaveNexusPreRdnaDriverStateAsync(NexusDriverDownloadsStateRowData rowData) {
            return _preRdnaNexusStateRowDataTable.PersistAsync(rowData, data =>
            {
                using var cnn = GetNewConnection();
                cnn.Execute(@"UPDATE NexusPreRdnaDriverDownloadsState
                SET DriverRevision=@DriverRevision, DriverStatus=@DriverStatus
                WHERE PrimaryKey=@PrimaryKey", data);
            });
        }

        /// <summary>
        /// As in the other single-row loads, QuerySingleAsync faults the returned task unless the
        /// table holds exactly one row.
        /// </summary>
        public async Task<SystemPcGameModuleStateRowData> LoadSystemPcGameModuleStateAsync() {
            using var cnn = GetNewConnection();
            // IMPORTANT: keep this method in sync with the one in DataStoreReader.
            return await cnn.QuerySingleAsync<SystemPcGameModuleStateRowData>("SELECT * FROM SystemPcGameModuleTable");
        }

        public Task SaveSystemPcGameModuleStateAsync(SystemPcGameModuleStateRowData rowData) {
            return _systemPcGameModuleStateTable.PersistAsync(rowData, data =>
            {
                using var cnn = GetNewConnection();
                cnn.Execute(@"UPDATE SystemPcGameModuleTable SET
                  SystemPcGameModuleStateBytes=@SystemPcGameModuleStateBytes
                WHERE PrimaryKey=@PrimaryKey", data);
            });
        }

        public async Task<PcGameLibraryModuleStateRowData> LoadPcGameLibraryModuleStateAsync() {
            using var cnn = GetNewConnection();
            // IMPORTANT: keep this method in sync with the one in DataStoreReader.
            return await cnn.QuerySingleAsync<PcGameLibraryModuleStateRowData>(
                    "SELECT * FROM PcGameLibraryModuleTable");
        }

        public Task SavePcGameLibraryModuleStateAsync(PcGameLibraryModuleStateRowData rowData) {
            return _pcGameLibraryModuleStateTable.PersistAsync(rowData, data =>
            {
                using var cnn = GetNewConnection();
                cnn.Execute(@"UPDATE PcGameLibraryModuleTable SET
                  PcGameLibraryModuleStateBytes=@PcGameLibraryModuleStateBytes
                WHERE PrimaryKey=@PrimaryKey", data);
            });
        }

        public DataWipeFixStateRowData LoadDataWipeFixState() {
            using var cnn = GetNewConnection();
            // IMPORTANT: keep this method in sync with the one in DataStoreReader.
            return cnn.QuerySingle<DataWipeFixStateRowData>("SELECT * FROM DataWipeFixState");
        }

        public Task SaveDataWipeFixStateAsync(DataWipeFixStateRowData rowData) {
            return _dataWipeFixStateTable.PersistAsync(rowData, data =>
            {
                using var cnn = GetNewConnection();
                cnn.Execute(@"UPDATE DataWipeFixState
                SET DataWipeFixState=@DataWipeFixState
                WHERE PrimaryKey=@PrimaryKey", data);
            });
        }

        public async Task<BackgroundTraceUploadStateRowData> LoadBackgroundTraceUploadStateAsync() {
            using var cnn = GetNewConnection();
            // IMPORTANT: keep this method in sync with the one in DataStoreReader.
            return await cnn.QuerySingleAsync<BackgroundTraceUploadStateRowData>(
                    "SELECT * FROM BackgroundTraceUploadState");
        }

        public Task SaveBackgroundTraceUploadStateAsync(BackgroundTraceUploadStateRowData rowData) {
            return _backgroundTraceUploadStateTable.PersistAsync(rowData, data =>
            {
                using var cnn = GetNewConnection();
                cnn.Execute(@"UPDATE BackgroundTraceUploadState
                SET BackgroundTraceUploadState=@BackgroundTraceUploadState
                WHERE PrimaryKey=@PrimaryKey", data);
            });
        }

        /// <summary>
        /// Reading is delegated to the type's cached PersistingHelper, which receives this store to
        /// load from.
        /// </summary>
        public T Load<T>() where T : IDataStorePersistable<T>, new() {
            return GetPersistingHelper<T>().LoadFrom(this);
        }
        
        public Task<T> LoadAsync<T>() where T : IDataStorePersistable<T>, new() {
            return LoadAsync<T>(CancellationToken.None);
        }

        /// <summary>
        /// The token goes to the helper's load. The parameterless overload above passes
        /// CancellationToken.None.
        /// </summary>
        public Task<T> LoadAsync<T>(CancellationToken ct) where T : IDataStorePersistable<T>, new() {
            return GetPersistingHelper<T>().LoadFromAsync(this, ct);
        }

        public Task SaveAsync<T>(T message) where T : IDataStorePersistable<T>, new() {
            return SaveAsync(message, CancellationToken.None);
        }

        /// <summary>
        /// Saving is delegated to the helper along with this store. The two-argument overload above
        /// supplies CancellationToken.None.
        /// </summary>
        public Task SaveAsync<T>(T message, CancellationToken ct) where T : IDataStorePersistable<T>, new() {
            return GetPersistingHelper<T>().SaveToAsync(this, message, ct);
        }

        private PersistingHelper<T> GetPersistingHelper<T>() where T : IDataStorePersistable<T>, new() {
            // The first call for a type constructs a throwaway T only to read its
            // PersistingHelper, which is then cached for later calls.
            // ConcurrentDictionary.GetOrAdd may run the factory more than once under a race, but
            // only one result is stored and returned.
            return (PersistingHelper<T>)_persistingHelpers.GetOrAdd(
                    typeof(T), _ => Require.NotNull(new T().PersistingHelper));
        }

        /// <summary>
        /// The SELECT has no WHERE clause, so it relies on the table holding a single row, and
        /// QuerySingle enforces that.
        /// </summary>
        internal TRowData LoadRowData<TRowData>() where TRowData : struct, IProtobufPayloadRowData {
            var tableInfo = GetProtobufTableInfo<TRowData>();
            using var cnn = GetNewConnection();
            return cnn.QuerySingle<TRowData>($"SELECT * FROM {tableInfo.TableName}");
        }

        /// <summary>
        /// The token is placed in a CommandDefinition, so Dapper can cancel the command itself. The
        /// connection stays open until the awaited query returns.
        /// </summary>
        internal async Task<TRowData> LoadRowDataAsync<TRowData>(CancellationToken ct = default) where TRowData : struct, IProtobufPayloadRowData {
            var tableInfo = GetProtobufTableInfo<TRowData>();
            using var cnn = GetNewConnection();
            return await cnn.QuerySingleAsync<TRowData>(new CommandDefinition($"SELECT * FROM {tableInfo.TableName}", cancellationToken: ct));
        }

        /// <summary>
        /// The row struct is boxed to IProtobufPayloadRowData so that every payload type can share
        /// the one SingleRowTable type, while each row type still keeps its own chain.
        /// </summary>
        internal Task SaveRowDataAsync<TRowData>(TRowData rowData, CancellationToken ct = default) where TRowData : struct, IProtobufPayloadRowData {
            var tableInfo = GetProtobufTableInfo<TRowData>();

            // The table info is looked up before queuing, so an unregistered type fails on the
            // caller's thread and not later inside the write chain.
            return _protobufTables.GetOrAdd(typeof(TRowData), _ => new SingleRowTable<IProtobufPayloadRowData>())
                    .PersistAsync(
                            rowData,
                            data =>
                            {
                                using var cnn = GetNewConnection();
                                // The cancellation token only cancels this command. If it is
                                // cancelled, the resulting exception is caught and logged by
                                // SingleRowTable, and the returned task still completes without
                                // faulting.
                                cnn.Execute(new CommandDefinition(tableInfo.UpdateSql, data, cancellationToken: ct));
                            });
        }

        /// <summary>
        /// Waits for all existing write operations to finish.
        /// </summary>
        public Task FlushAsync() {
            // Captures each chain's current task at the moment of the call, so writes queued after
            // FlushAsync starts are not awaited. Every chained write catches its own exception, so
            // this task completes normally even when writes failed; failures show up only in the
            // log.
            return Task.WhenAll(_appLibraryModuleStateTable.PersistTask,
                    _credentialsRowDataTable.PersistTask,
                    _emulatorStateRowDataTable.PersistTask,
                    _userDataStateRowDataTable.PersistTask,
                    _lastSessionTable.PersistTask,
                    _persistedAccountsStateTable.PersistTask,
                    _persistedAndroidUsersStateTable.PersistTask,
                    _persistedInstancesModuleStateTable.PersistTask,
                    _persistedApplicationPropertiesTable.PersistTask,
                    _guestEventsStateRowDataTable.PersistTask,
                    _preRdnaNexusStateRowDataTable.PersistTask,
                    _systemPcGameModuleStateTable.PersistTask,
                    _pcGameLibraryModuleStateTable.PersistTask,
                    _dataWipeFixStateTable.PersistTask,
                    _backgroundTraceUploadStateTable.PersistTask,
                    Task.WhenAll(_protobufTables.Values.Select(t => t.PersistTask)));
        }

        /// <summary>
        /// Pending chained writes are not waited for. Run FlushAsync first if they must reach the
        /// file.
        /// </summary>
        public void Dispose() {
            // Interlocked.Exchange makes a second or concurrent Dispose see null and do nothing,
            // and it is the null that makes GetNewConnection refuse later calls.
            var oldConnection = Interlocked.Exchange(ref _dbConnection, null);
            oldConnection?.Dispose();
        }

        /// <summary>
        /// A per-table write queue. Each value to persist becomes a continuation of the previous
        /// task, so writes to one table run one at a time and in the order they were submitted.
        /// </summary>
        private class SingleRowTable<T> {
            /// <summary>
            /// Guards the read-and-replace of PersistTask, so two concurrent callers can't chain
            /// onto the same previous task and drop one another's link.
            /// </summary>
            private readonly object _mutex = new object();
            internal Task PersistAsync(
                    T value, Action<T> persistValueFunc, [CallerFilePath] string callerFilePath = null,
                    [CallerMemberName] string callerMemberName = null, [CallerLineNumber] int callerLineNumber = 0) {
                // Lock.On returns a disposable held only for the chaining below. The write itself
                // runs later on the continuation, outside the lock.
                using var @lock = Lock.On(_mutex);
                // ContinueWith ignores how the previous write ended, and the try/catch keeps each
                // link from faulting, so one failed write does not stop later ones.
                PersistTask = PersistTask.ContinueWith(_ =>
                {
                    // Every exception is logged and swallowed here, so callers awaiting the
                    // returned task never observe write errors.
                    try {
                        persistValueFunc(value);
                    }
                    catch (Exception e) {
                        // The caller file, member and line are filled in where PersistAsync is
                        // called, inside this class's save methods. Together with the delegate
                        // they name the failing write in the log.
                        var callerName = Namer.Name(persistValueFunc, callerFilePath, callerMemberName,
                                callerLineNumber);
                        _log.Error($"Error running persist task {callerName}: {e:full}");
                    }
                });
                // Returns the newly chained task, so awaiting it also waits for every earlier
                // write to this table.
                return PersistTask;
            }

            /// <summary>
            /// Starts as a completed task, so the first write to a table can begin right away, and
            /// FlushAsync on an unused table finishes immediately.
            /// </summary>
            internal Task PersistTask { get; private set; } = Task.CompletedTask;
        }
    }
}
