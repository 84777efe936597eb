using System;
using System.Data.SQLite;
using System.IO;
using Dapper;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Xunit;

namespace Google.Play.Games.DataStore.Tests;

public sealed class DataStoreImplTests : IDisposable
{
    private sealed class FolderEnvironment(string folder) : IBattlestarEnvironment
    {
        public string LocalAppDataDir => folder;
    }

    private readonly string _folder = Directory.CreateTempSubdirectory("datastore-test").FullName;

    private string DbPath => Path.Combine(_folder, "store.db");

    public void Dispose()
    {
        Directory.Delete(_folder, recursive: true);
    }

    private T Query<T>(string sql)
    {
        using var cnn = new SQLiteConnection($"Data Source={DbPath};Version=3;");
        return cnn.QuerySingle<T>(sql);
    }

    [Fact]
    public void NewStoreThroughEnvironmentIsCreatedAtCurrentVersionWithSeededCredentials()
    {
        using var store = new DataStoreImpl(new FolderEnvironment(_folder));

        Assert.True(File.Exists(DbPath));
        Assert.Equal(71L, Query<long>("PRAGMA user_version"));
        var credentials = store.LoadCredentials();
        Assert.Empty(credentials.EncryptedCredentials);
        Assert.Equal(0, credentials.AuthVersion);
    }
}
