using Google.Play.Games.DataStore;
namespace Google.Hpe.Shared.V1;

/// <summary>
/// Binds the generated message to its single row in the UserSettingsState table, so it can be
/// loaded and saved through <see cref="IDataStore.Load{T}"/> and <see cref="IDataStore.SaveAsync{T}(T)"/>.
/// </summary>
public sealed partial class UserSettingsState : IDataStorePersistable<UserSettingsState>
{
    /// <summary>
    /// The seed value for a new table: a message with every field at its default.
    /// </summary>
    public static UserSettingsState CreateDefault()
    {
        return new UserSettingsState();
    }

    /// <summary>
    /// Built in the getter rather than in a static field, because the generated Parser may not be
    /// set yet when a static initializer in this file runs. The store caches the helper per type.
    /// </summary>
    public PersistingHelper<UserSettingsState> PersistingHelper =>
        new PersistingHelper<UserSettingsState, UserSettingsRowData>(Parser);
}
