/*
 * Checks start-up: default keys and rows are bound, postfixes sit on ZInput's key and button
 * reads, and opening the inventory shows both panels and logs a catalog while closing hides them.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests;

public sealed class LoadTests : HostTest
{
    [Fact]
    public void LoadingBindsTheSettingsPatchesInputAndShowsBothPanelsOnOpen()
    {
        Assert.Equal("R", Host.Config["Keys", "Recipes"].GetSerializedValue());
        Assert.Equal("Backspace", Host.Config["Keys", "Back"].GetSerializedValue());
        Assert.Equal("5", Host.Config["Display", "Rows"].GetSerializedValue());
        Assert.NotEmpty(Harmony.GetPatchInfo(typeof(ZInput).GetMethod(nameof(ZInput.GetKeyDown))).Postfixes);
        Assert.NotEmpty(Harmony.GetPatchInfo(typeof(ZInput).GetMethod(nameof(ZInput.GetButton))).Postfixes);

        string screen = Run("open", "wait 0.5", "show");

        Assert.Contains("== Results ==", screen);
        Assert.Contains("[Wood]", screen);
        Assert.Contains("== Bookmarks ==", screen);
        Assert.Contains(Host.Lines, l => l.Contains("Catalog: ") && l.Contains(" entries"));
        Assert.DoesNotContain("== Results ==", Run("close", "show"));
    }
}
