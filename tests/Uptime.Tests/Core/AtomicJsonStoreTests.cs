using Uptime.Core;

namespace Uptime.Tests.Core;

public class AtomicJsonStoreTests
{
    public sealed record Item(string Name);

    private static string NewPath() => Path.Combine(TestEnvironment.Root, "store-" + Guid.NewGuid().ToString("N"), "item.json");

    [Fact]
    public void Save_keeps_the_previous_version_as_backup_and_load_reads_the_latest()
    {
        var path = NewPath();
        var store = new AtomicJsonStore<Item>(path);
        Assert.Equal(LoadStatus.Missing, store.Load().Status);

        store.Save(new Item("one"));
        store.Save(new Item("two"));
        File.WriteAllText(path + ".tmp", "interrupted");

        var result = store.Load();
        Assert.Equal((LoadStatus.Ok, "two"), (result.Status, result.Value!.Name));
        Assert.Contains("one", File.ReadAllText(store.BackupPath));
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void A_bad_main_file_is_quarantined_and_the_backup_restored()
    {
        var path = NewPath();
        var store = new AtomicJsonStore<Item>(path);
        store.Save(new Item("one"));
        store.Save(new Item("two"));
        File.WriteAllText(path, "{ not json");

        var result = store.Load();

        Assert.Equal((LoadStatus.RecoveredFromBackup, "one"), (result.Status, result.Value!.Name));
        Assert.Equal("{ not json", File.ReadAllText(Assert.Single(result.QuarantinedFiles)));
        Assert.Contains("one", File.ReadAllText(path));
    }

    [Fact]
    public void With_no_readable_file_the_load_is_unrecoverable()
    {
        var path = NewPath();
        var store = new AtomicJsonStore<Item>(path);
        store.Save(new Item("one"));
        store.Save(new Item("two"));
        File.WriteAllText(path, "null");
        File.WriteAllText(store.BackupPath, "[");

        var result = store.Load();

        Assert.Equal(LoadStatus.Unrecoverable, result.Status);
        Assert.Null(result.Value);
        Assert.Equal(2, result.QuarantinedFiles.Count);
        Assert.False(File.Exists(path));
    }
}
