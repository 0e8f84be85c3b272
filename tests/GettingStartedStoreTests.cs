/*
 * Checks that the completion state written by one store instance is read back by a new instance on
 * the same folder, and that a corrupt or unexpected file throws instead of loading as not
 * completed.
 */
using System.Text.Json;
using PelroVel;
using Xunit;

public class GettingStartedStoreTests
{
    /// <summary>
    /// Each test instance gets its own folder named with a new Guid under the temp path, so the
    /// tests never read each other's file.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "pelrovel-guide-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task CompletionIsReadBackByANewInstance()
    {
        var store = new GettingStartedStore(folder);
        Assert.False(await store.LoadAsync());
        await store.CompleteAsync();
        Assert.True(await new GettingStartedStore(folder).LoadAsync());
        Assert.Equal(["getting-started-v1.json"], Directory.GetFiles(folder).Select(Path.GetFileName));
    }

    [Fact]
    public async Task UnreadablePreferencesThrowInsteadOfReadingAsNotCompleted()
    {
        var store = new GettingStartedStore(folder);
        Directory.CreateDirectory(folder);
        File.WriteAllText(store.FilePath, "invalid");
        await Assert.ThrowsAnyAsync<JsonException>(store.LoadAsync);
        // Valid JSON is not enough: a schema value the store does not accept throws
        // InvalidDataException rather than JsonException.
        File.WriteAllText(store.FilePath, "{\"schema\":2,\"completed\":true}");
        await Assert.ThrowsAsync<InvalidDataException>(store.LoadAsync);
    }
}
