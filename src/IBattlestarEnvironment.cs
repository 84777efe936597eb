namespace Google.Play.Games.Service.BattlestarEnvironment.API;

/// <summary>
/// What the data store needs to know of the environment it runs in. The library's caller
/// implements it and hands it to <see cref="Google.Play.Games.DataStore.DataStoreImpl"/>.
/// </summary>
public interface IBattlestarEnvironment
{
    /// <summary>
    /// The folder that holds the store's database file, store.db.
    /// </summary>
    string LocalAppDataDir { get; }
}
