using Google.Hpe.Shared.V1;
using System;
using System.Threading;
using System.Threading.Tasks;
namespace Google.Play.Games.DataStore;

/// <summary>
/// Compatible store of information associated with the game. Note that this is not thread safe.
/// </summary>
public interface IDataStore : IDisposable
{
    /// <summary>
    /// The interface carries no locking, so callers must serialize access to one store themselves.
    /// </summary>
    AppLibraryRowData LoadAppLibrary();

    CredentialsRowData LoadCredentials();

    Task SaveCredentialsAsync(CredentialsRowData credentialsRowData);

    Task ReplaceAppLibraryAsync(AppLibraryRowData appLibraryModuleState);

    EmulatorStateRowData LoadEmulatorState();

    Task SaveEmulatorStateAsync(EmulatorStateRowData emulatorState);

    UserSettingsState LoadUserSettingsState();

    Task SaveUserSettingsStateAsync(UserSettingsState userSettingsState);

    UserDataStateRowData LoadUserDataState();

    Task SaveUserDataStateAsync(UserDataStateRowData userDataState);

    GuestEventsStateRowData LoadGuestEventsState();

    Task SaveGuestEventsStateAsync(GuestEventsStateRowData guestEventsState);

    /// <summary>
    /// Reads the value that SaveLastRunTimeAsync stores in the single session row.
    /// </summary>
    DateTimeOffset LoadLastRunTime();

    /// <summary>
    /// Sets LastRunTime on the instance of SessionMarkerState stored in the table.
    /// </summary>
    /// <param name="when">UTC time marking the end of the current Game session.</param>
    Task SaveLastRunTimeAsync(DateTimeOffset when);

    /// <summary>
    /// Returns the currently loaded instance of PersistedAccounts if available, otherwise loads it from storage.
    /// </summary>
    PersistedAccountsStateRowData LoadPersistedAccountsStateRowData();

    /// <summary>
    /// Encrypts a ProxyPersistedAccountsState instance that contains all available accounts (selected or otherwise, and saves it to the data store
    /// </summary>
    Task SavePersistedAccountsStateAsync(PersistedAccountsStateRowData persistedAccountsStateRowData);

    PersistedAndroidUsersStateRowData LoadPersistedAndroidUsersStateRowData();
    Task SavePersistedAndroidUsersStateAsync(PersistedAndroidUsersStateRowData persistedAndroidUsersStateRowData);

    PersistedInstancesModuleStateRowData LoadPersistedInstancesModuleStateRowData();

    Task SavePersistedInstancesModuleStateAsync(PersistedInstancesModuleStateRowData persistedInstancesModuleStateRowData);

    Task<PersistedApplicationPropertiesRowData> LoadPersistedApplicationPropertiesRowDataAsync();

    Task SavePersistedApplicationPropertiesAsync(PersistedApplicationPropertiesRowData applicationPropertiesRowData);

    Task<NexusDriverDownloadsStateRowData> LoadNexusPreRdnaDriverStateAsync();

    Task SaveNexusPreRdnaDriverStateAsync(NexusDriverDownloadsStateRowData rowData);

    Task<SystemPcGameModuleStateRowData> LoadSystemPcGameModuleStateAsync();

    Task SaveSystemPcGameModuleStateAsync(SystemPcGameModuleStateRowData data);

    Task<PcGameLibraryModuleStateRowData> LoadPcGameLibraryModuleStateAsync();

    Task SavePcGameLibraryModuleStateAsync(PcGameLibraryModuleStateRowData data);

    DataWipeFixStateRowData LoadDataWipeFixState();

    Task SaveDataWipeFixStateAsync(DataWipeFixStateRowData rowData);

    Task<BackgroundTraceUploadStateRowData> LoadBackgroundTraceUploadStateAsync();

    Task SaveBackgroundTraceUploadStateAsync(BackgroundTraceUploadStateRowData data);

    /// <summary>
    /// Call this before disposing if pending saves must reach the database.
    /// </summary>
    Task FlushAsync();

    /// <summary>
    /// Generic loads go through the message's PersistingHelper. Missing payload bytes parse as a
    /// default message rather than null.
    /// </summary>
    T Load<T>() where T : IDataStorePersistable<T>, new();
    Task<T> LoadAsync<T>() where T : IDataStorePersistable<T>, new();
    Task<T> LoadAsync<T>(CancellationToken ct) where T : IDataStorePersistable<T>, new();

    /// <summary>
    /// Writes the message's serialized bytes into the single row for its row type, replacing what
    /// was there.
    /// </summary>
    Task SaveAsync<T>(T message) where T : IDataStorePersistable<T>, new();
    Task SaveAsync<T>(T message, CancellationToken ct) where T : IDataStorePersistable<T>, new();
}
