/*
 * Tests how vendor/product pairs in two environment variables decide which pads are hidden. Each
 * test writes both variables and then reloads the static lists through Load. Dispose clears both
 * variables and reloads, so no test leaves lists behind for the next one.
 */
using System;
using Xunit;

// SDL's controller ignore lists.
public class IgnoreListTests : IDisposable {
    private static bool Ignored(ushort vendor, ushort product) {
        return ControllerIgnoreList.IsDeviceIgnored(vendor, product);
    }

    private static void Load(string ignore, string except) {
        Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES", ignore);
        Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT", except);
        // The lists are read from the environment only when they are loaded, so every change to a
        // variable needs this reload.
        ControllerIgnoreList.EnsureInitialized();
        ControllerIgnoreList.LoadIgnoreLists();
    }

    public void Dispose() {
        // The lists are static and shared by all tests, so they are emptied again after each one.
        Load(null, null);
    }

    [Fact]
    public void NoVariableIgnoresNothing() {
        Load(null, null);
        Assert.False(Ignored(0x045e, 0x028e));
    }

    [Fact]
    public void IgnoreDevicesHidesTheListedPadsAndSkipsMalformedEntries() {
        // The test expects the short entry 0x12/0x34 to be skipped, not read as 0x0012/0x0034,
        // while the entries around it still load.
        Load("0x045e/0x028e, 0x12/0x34, 0x054c/0x05c4", null);
        Assert.True(Ignored(0x045e, 0x028e));
        Assert.True(Ignored(0x054c, 0x05c4));
        Assert.False(Ignored(0x0012, 0x0034));
        // The listed pair is not matched with its vendor and product swapped, so their order
        // counts.
        Assert.False(Ignored(0x028e, 0x045e));
    }

    [Fact]
    public void IgnoreDevicesExceptShowsOnlyTheListedPadsAndValvePads() {
        Load(null, "0x045e/0x028e");
        Assert.False(Ignored(0x045e, 0x028e));
        Assert.True(Ignored(0x054c, 0x05c4));
        // The 0x28de pad stays visible although the except list does not name it.
        Assert.False(Ignored(0x28de, 0x1142));
    }
}
