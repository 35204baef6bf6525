/*
 * Checks manager start-up logic that needs no window. Covered are the settings file's round trip
 * and its fallbacks, when auto login is tried, the exit and logout prompt texts and how display
 * values are clamped. Slot navigation and reordering are checked, along with when the
 * displaced-device popup shows.
 */
using NorroFen.Client;
using NorroFen.Manager;

namespace NorroFen.Tests;

public class ManagerStartTests
{
    [Fact]
    public void SettingsOutlastARestart()
    {
        // A fresh folder under the temp path; the finally block removes it even when an assertion
        // fails.
        var dir = Path.Combine(Path.GetTempPath(), "norrofen-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(dir, "manager-settings.json");
        try
        {
            // The file does not exist yet, so loading gives the defaults.
            Assert.Equal(ManagerSettings.Default, ManagerSettingsStore.LoadAt(path));
            var saved = ManagerSettings.Default with
            {
                UiScale = 1.25, TilesPerRow = 6, LightTheme = true, PreviewIntervalMs = 300, AutoLogin = true,
                MainWindow = new WindowBounds(10, 20, 800, 600, true),
            };
            ManagerSettingsStore.SaveAt(path, saved);
            Assert.Equal(saved, ManagerSettingsStore.LoadAt(path));

            // Keys the file lacks keep their defaults; a broken file reads as the defaults.
            File.WriteAllText(path, "{\"LightTheme\":true}");
            Assert.Equal(ManagerSettings.Default with { LightTheme = true }, ManagerSettingsStore.LoadAt(path));
            File.WriteAllText(path, "not json");
            Assert.Equal(ManagerSettings.Default, ManagerSettingsStore.LoadAt(path));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void AutoLoginAndPrompts()
    {
        // Auto login is tried only when it is enabled and the start argument does not skip it.
        Assert.True(ManagerAutoLogin.ShouldTry(skipAutoLoginArg: false, autoLoginEnabled: true));
        Assert.False(ManagerAutoLogin.ShouldTry(skipAutoLoginArg: true, autoLoginEnabled: true));
        Assert.False(ManagerAutoLogin.ShouldTry(skipAutoLoginArg: false, autoLoginEnabled: false));

        // The prompts mention open remote control windows only for a positive count; 0 and -1
        // leave that part out.
        Assert.DoesNotContain("원격 조종 창", ExitPrompt.Message(0));
        Assert.Contains("원격 조종 창 2개", ExitPrompt.Message(2));
        Assert.DoesNotContain("원격 조종 창", LogoutPrompt.Message(-1));
        Assert.Contains("원격 조종 창 3개", LogoutPrompt.Message(3));
    }

    [Fact]
    public void DisplayValuesNormalize()
    {
        // 0 falls back to 4, values are kept within 2 to 8, and stepping from 0 by 1 gives 5, one
        // above the fallback of 4.
        Assert.Equal((4, 2, 8, 5), (TilesPerRow.Normalize(0), TilesPerRow.Normalize(1), TilesPerRow.Normalize(99), TilesPerRow.Step(0, 1)));
        // Text that is not a number parses to null; " 12 " is trimmed and then clamped to 8.
        Assert.Equal((null, 8), (TilesPerRow.Parse("x"), TilesPerRow.Parse(" 12 ")));
        // The 1000 width over 3 tiles gives 333, and 333 × 9 / 16 = 187.3 gives the height of 187;
        // a NaN width falls back to 80 by 45.
        Assert.Equal((333d, 187d), TilesPerRow.Size(1000, 3));
        Assert.Equal((80d, 45d), TilesPerRow.Size(double.NaN, 4));

        // 0 falls back to 1000, 150 rounds up to 200, 149 down to 100 and 7000 is capped at 5000.
        Assert.Equal((1000, 200, 100, 5000), (PreviewRefresh.Normalize(0), PreviewRefresh.Normalize(150),
            PreviewRefresh.Normalize(149), PreviewRefresh.Normalize(7000)));
        Assert.Equal((50, 250), (PreviewRefresh.TickMs(40), PreviewRefresh.TickMs(1000)));
        // Resolution levels are clamped to 0 through 3.
        Assert.Equal((0, 3), (PreviewResolution.Get(-1).Level, PreviewResolution.Get(9).Level));
    }

    [Fact]
    public void SlotNavigationAndOrder()
    {
        SlotEntry[] slots = [new(1, true), new(2, false), new(3, true), new(5, true)];
        // Stepping skips slot 2, whose flag is false, in both directions, and stepping forward
        // past the last slot gives null.
        Assert.Equal(3, SlotNavigator.Step(slots, 1, forward: true));
        Assert.Equal(1, SlotNavigator.Step(slots, 3, forward: false));
        Assert.Null(SlotNavigator.Step(slots, 5, forward: true));
        // A slot not in the list moves by number.
        Assert.Equal((5, 3), (SlotNavigator.Step(slots, 4, true), SlotNavigator.Step(slots, 4, false)));

        // Moving the last slot further forward leaves the order as it is, and swapping with a slot
        // that is not in the list changes nothing.
        Assert.Equal(new[] { 2, 1, 3 }, SlotArrangement.Move([1, 2, 3], 2, -1));
        Assert.Equal(new[] { 1, 2, 3 }, SlotArrangement.Move([1, 2, 3], 3, 1));
        Assert.Equal(new[] { 3, 2, 1 }, SlotArrangement.Swap([1, 2, 3], 1, 3));
        Assert.Equal(new[] { 1, 2, 3 }, SlotArrangement.Swap([1, 2, 3], 1, 9));
        Assert.True(SlotArrangement.IsUnchanged([1, 2, 3]));
        Assert.False(SlotArrangement.IsUnchanged([2, 1, 3]));
    }

    [Fact]
    public void DisplacedDevicesPopUpOnceEachUnlessTheWindowIsOpen()
    {
        static DisplacedDeviceInfo Device(string id, bool attempting, string by = "") =>
            new(id, id, id, "", "", "", 2, by, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Unspecified), null, attempting);
        var alert = new DisplacedAlert();
        DisplacedDeviceInfo[] list = [Device("a", true), Device("b", false)];
        // Two displaced devices, one still attempting, make the popup show.
        Assert.Equal(new DisplacedAlertDecision(true, 1, 2), alert.Update(list, windowOpen: false));
        alert.MarkShown(["a"]);
        Assert.False(alert.Update(list, windowOpen: false).ShowPopup);
        // Seen in the open window counts as shown; an emptied list forgets, so it pops up again.
        Assert.Equal(new DisplacedAlertDecision(false, 0, 1), alert.Update([Device("c", true)], windowOpen: true));
        Assert.False(alert.Update([Device("c", true)], windowOpen: false).ShowPopup);
        alert.Update([], windowOpen: false);
        Assert.True(alert.Update([Device("c", true)], windowOpen: false).ShowPopup);

        DeviceSlotInfo[] slots = [new(1, "", false, null, false, IsRegistered: false), new(2, "사무실", true, null, false), new(4, "", false, null, true)];
        // Slot 1 is unregistered and slot 3 is absent, so both are free; slot 2 is taken and slot
        // 4's last flag keeps it out.
        Assert.Equal(new[] { 1, 3 }, DisplacedAlert.FreeSlots(4, slots));
        // A non-blank by text wins after trimming; otherwise the name of slot 2 is used, matching
        // the 2 given for each device, and without that slot the generic fallback comes back.
        Assert.Equal("사무실", DisplacedAlert.TakenBy(Device("a", true), slots));
        Assert.Equal("집 PC", DisplacedAlert.TakenBy(Device("a", true, " 집 PC "), slots));
        Assert.Equal("다른 PC", DisplacedAlert.TakenBy(Device("a", true), [slots[0]]));
    }
}
