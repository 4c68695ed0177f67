/*
 * Drives the plug-in the way a player would. Each test starts a fresh game through Game, then
 * presses F1 or clicks drawn text by its label and types chat lines. It then checks the local
 * player's outfit and name, GUI.Drawn, the chat log, and what PlayerPrefs still hold after
 * Game.Restart. ItemKinds lets one loop cover all five item tabs and chat commands. The asserts
 * expect each catalog to hold a kind_plain item and a kind_with_a_long_id item, both unlocked,
 * plus a kind_paid item that is not unlocked.
 */
using System;
using System.Linq;
using HarmonyLib;
using QuickCustomizer;
using UnityEngine;
using Xunit;

/// <summary>One test for each job in JOBS.md, in its order.</summary>
public class JobTests
{
    /// <summary>
    /// Kind is both the id prefix and the chat command, Tab is the label to click, Label appears in
    /// the tab header, Key is the PlayerPrefs key, and Worn reads the matching outfit field; for
    /// example, the pet row drives "/pet LONG" and checks outfit.PetId and QC_SavedPet.
    /// </summary>
    internal static readonly (string Kind, string Tab, string Label, string Key, Func<PlayerOutfit, string> Worn)[] ItemKinds =
    {
        ("hat", "Hats", "Hat", "QC_SavedHat", outfit => outfit.HatId),
        ("visor", "Visors", "Visor", "QC_SavedVisor", outfit => outfit.VisorId),
        ("skin", "Skins", "Skin", "QC_SavedSkin", outfit => outfit.SkinId),
        ("pet", "Pets", "Pet", "QC_SavedPet", outfit => outfit.PetId),
        ("nameplate", "Nameplates", "Nameplate", "QC_SavedNamePlate", outfit => outfit.NamePlateId),
    };

    /// <summary>
    /// F1 opens the wardrobe in one frame and the tab is clicked in the next, because the tab can
    /// only be clicked once the menu has been drawn.
    /// </summary>
    private static void OpenTab(string tab)
    {
        PlayerLoop.Run(1, KeyCode.F1);
        PlayerLoop.Run(1, click: tab);
    }

    [Fact]
    public void Load_AppliesBothPatchesRegistersTheUIAndLogs()
    {
        // Assumes the plug-in was loaded before this test runs; Assert.Single fails if either
        // patch was applied twice.
        Assert.Contains("QuickCustomizer loaded successfully!", Game.LoadLog);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControl), nameof(PlayerControl.FixedUpdate))).Postfixes);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(ChatController), nameof(ChatController.SendChat))).Prefixes);
        // Adding the component proves it can be attached; the probe is destroyed so it does not
        // sit beside the UI that spawning creates.
        var probe = new GameObject("probe");
        probe.AddComponent<CustomizerUIComponent>();
        UnityEngine.Object.Destroy(probe);
    }

    [Fact]
    public void Spawn_CreatesTheUIOnceResetsTheBannerAndPutsBackWhatWasSavedAfterARestart()
    {
        Game.Start();
        // Dismissing the banner first lets the last assert show that it comes back after the
        // restart.
        PlayerLoop.Run(1, click: "Got it, let's play!");
        PlayerPrefs.SetInt("QC_SavedColor", 7);
        PlayerPrefs.SetString("QC_SavedHat", "hat_a");
        PlayerPrefs.SetString("QC_SavedVisor", "visor_a");
        PlayerPrefs.SetString("QC_SavedSkin", "skin_a");
        PlayerPrefs.SetString("QC_SavedPet", "pet_a");
        PlayerPrefs.SetString("QC_SavedNamePlate", "nameplate_a");
        PlayerPrefs.SetString("QC_SavedName", "Saved");
        // Saved before Restart so the values outlive it, and Spawn must then read them back.
        PlayerPrefs.Save();
        Game.Restart();

        var outfit = Game.Spawn().Data.DefaultOutfit;

        Assert.Equal((7, "hat_a", "visor_a", "skin_a", "pet_a", "nameplate_a"),
            (outfit.ColorId, outfit.HatId, outfit.VisorId, outfit.SkinId, outfit.PetId, outfit.NamePlateId));
        Assert.Equal("Saved", PlayerControl.LocalPlayer.Data.PlayerName);
        Assert.Equal("Saved", PlayerControl.LocalPlayer.cosmetics.nameText.text);
        // Exactly one UI component, so spawning after a restart does not add a second one.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<CustomizerUIComponent>());
        Assert.Contains(GUI.Drawn, drawn => drawn.Text.Contains("Press 'F1' for Wardrobe"));
        Assert.True(Game.Shows("Got it, let's play!"));
    }

    [Fact]
    public void Welcome_ShowsTheBannerUntilDismissedAndPostsToChatAfterHalfASecondAndOnHelp()
    {
        Game.Start();
        // Nothing by frame 19 and one welcome line by frame 29, so the half-second delay (25
        // frames at 50 a second) falls between them.
        PlayerLoop.Run(19);
        Assert.Equal(0, Game.WelcomeLines);
        PlayerLoop.Run(10);
        Assert.Equal(1, Game.WelcomeLines);

        Assert.True(Game.Shows("Got it, let's play!"));
        PlayerLoop.Run(1, click: "Got it, let's play!");
        // GUI.Drawn holds the last frame's drawing, and the click frame still drew the banner, so
        // one more frame runs before it is checked.
        PlayerLoop.Run(1);
        Assert.False(Game.Shows("Got it, let's play!"));

        Game.Send("/help");
        Game.Send("/info");
        // The first welcome plus one each for /help and /info makes three.
        Assert.Equal(3, Game.WelcomeLines);
    }

    [Fact]
    public void Menu_F1OpensItWithSevenTabsRefillsTheListsAndCloseMenuClosesIt()
    {
        Game.Start();
        OpenTab("Hats");
        Assert.True(Game.Shows("Wardrobe Customizer [QuickCustomizer]"));
        Assert.All(new[] { "Colors", "Hats", "Visors", "Skins", "Pets", "Nameplates", "Profile" }, tab => Assert.True(Game.Shows(tab)));
        // A hat added while the menu is open stays unlisted; it only appears after F1 closes and
        // reopens the menu, which refills the lists.
        Game.Hats.allHats.Add(new CosmeticData("hat_new"));
        PlayerLoop.Run(1);
        Assert.False(Game.Shows("hat_new"));

        PlayerLoop.Run(1, KeyCode.F1);
        Assert.False(Game.Shows("Wardrobe Customizer [QuickCustomizer]"));
        PlayerLoop.Run(1, KeyCode.F1);
        Assert.True(Game.Shows("hat_new"));

        PlayerLoop.Run(1, click: "Close Menu");
        PlayerLoop.Run(1);
        Assert.False(Game.Shows("Wardrobe Customizer [QuickCustomizer]"));
    }

    [Fact]
    public void Menu_WithoutALocalPlayerAsksToJoinAGameAndClosesByItsOwnButton()
    {
        Game.Start();
        // Same as typing leave in the example: no local player remains.
        UnityEngine.Object.Destroy(PlayerControl.LocalPlayer.gameObject);
        PlayerControl.LocalPlayer = null;
        PlayerLoop.Run(1, KeyCode.F1);
        Assert.Contains(GUI.Drawn, drawn => drawn.Text.Contains("Please join a Lobby or Freeplay game first!"));
        Assert.False(Game.Shows("Colors"));
        Assert.False(Game.Shows("Got it, let's play!"));

        PlayerLoop.Run(1, click: "Close Menu");
        PlayerLoop.Run(1);
        Assert.False(Game.Shows("Close Menu"));
    }

    [Fact]
    public void Colors_ShowsNineteenColoursAndFortegreenSetsAndSaves18()
    {
        var player = Game.Start();
        OpenTab("Colors");
        // Eighteen generic labels, Color 0 to Color 17, plus Fortegreen as id 18 make nineteen.
        Assert.All(Enumerable.Range(0, 18).Select(i => $"Color {i}").Append("Fortegreen"), text => Assert.True(Game.Shows(text)));

        PlayerLoop.Run(1, click: "Fortegreen");

        Assert.Equal(18, player.Data.DefaultOutfit.ColorId);
        Game.Restart();
        Assert.Equal(18, PlayerPrefs.GetInt("QC_SavedColor"));
    }

    [Fact]
    public void ItemTabs_ListTheUnlockedItemsCutLongIdsEquipAndSaveTheFullIdOrSayNoneFound()
    {
        foreach (var (kind, tab, label, key, worn) in ItemKinds)
        {
            var player = Game.Start();
            OpenTab(tab);
            // The count of 2 covers the plain item and the long one; the paid item is neither
            // counted nor listed.
            Assert.True(Game.Shows($"Select Unlocked {label} (2):"));
            Assert.True(Game.Shows(kind + "_plain"));
            Assert.False(Game.Shows(kind + "_paid"));

            string longId = kind + "_with_a_long_id";
            // Ids longer than 14 characters are drawn as their first 14 plus "..", so
            // hat_with_a_long_id is clicked as "hat_with_a_lon.." yet the full id is equipped and
            // saved.
            PlayerLoop.Run(1, click: longId.Substring(0, 14) + "..");

            Assert.Equal(longId, worn(player.Data.DefaultOutfit));
            Game.Restart();
            Assert.Equal(longId, PlayerPrefs.GetString(key));
        }

        Game.Start();
        // With the pet catalog empty, the tab shows a message that uses the lower-case plural.
        Game.Hats.allPets.Clear();
        OpenTab("Pets");
        Assert.True(Game.Shows("No unlocked pets found."));
    }

    [Fact]
    public void Profile_ShowsElevenPresetsAndBlankSetsAndSavesTheBlankName()
    {
        var player = Game.Start();
        OpenTab("Profile");
        Assert.All(new[] { "PixelRunner", "PXR", "Crewmate", "Impostor", "Player", "Pro", "Guest", "Host", "Sus", "Blank", "???" },
            preset => Assert.True(Game.Shows(preset)));

        PlayerLoop.Run(1, click: "Blank");

        Assert.Equal("\u3164", player.Data.PlayerName);
        Assert.Equal("\u3164", player.cosmetics.nameText.text);
        Game.Restart();
        Assert.Equal("\u3164", PlayerPrefs.GetString("QC_SavedName"));
    }

    [Fact]
    public void CosmeticCommands_EquipTheMatchIgnoringCaseSaveItAndAreNotSent()
    {
        var outfit = Game.Start().Data.DefaultOutfit;
        Game.Send("/color 5");
        Assert.Equal(5, outfit.ColorId);
        foreach (var (kind, _, _, key, worn) in ItemKinds)
        {
            // Each command hides the chat, so it is reopened before every send to keep the Visible
            // check meaningful.
            Game.Chat.SetVisible(true);
            // "LONG" is neither the case nor the start of the id, so a case-insensitive substring
            // match is what equips kind_with_a_long_id.
            Game.Send($"/{kind} LONG");
            Assert.Equal(kind + "_with_a_long_id", worn(outfit));
            Assert.Equal("", Game.Chat.freeChatField.text);
            Assert.False(Game.Chat.Visible);
        }
        // Handled commands never reach the log, so it stays empty until the unparsable /color
        // below goes out as an ordinary line.
        Assert.Empty(Game.Chat.chatLog);
        Game.Restart();
        Assert.Equal(5, PlayerPrefs.GetInt("QC_SavedColor"));
        Assert.All(ItemKinds, item => Assert.Equal(item.Kind + "_with_a_long_id", PlayerPrefs.GetString(item.Key)));

        Game.Send("/color abc");
        Assert.Equal(new[] { "Player: /color abc" }, Game.Chat.chatLog);
    }

    [Fact]
    public void NameCommands_SetAndSaveTheName()
    {
        var player = Game.Start();
        // "blank" as a name, /blank and /noname all give U+3164; each pair is saved and checked
        // across a restart.
        foreach (var (command, name) in new[] { ("/name Bob", "Bob"), ("/name blank", "\u3164"), ("/name Ann", "Ann"), ("/blank", "\u3164"), ("/name Eve", "Eve"), ("/noname", "\u3164") })
        {
            Game.Send(command);
            Assert.Equal(name, player.Data.PlayerName);
            Game.Restart();
            Assert.Equal(name, PlayerPrefs.GetString("QC_SavedName"));
        }

        Game.Send("/random");

        Assert.InRange(player.Data.DefaultOutfit.ColorId, 0, 18);
        // /random picks from its own list, which differs from the eleven Profile presets.
        Assert.Contains(player.Data.PlayerName, new[] { "PixelRunner", "Crewmate", "Impostor", "Pro", "Sus", "\u3164", "Guest" });
        Game.Restart();
        Assert.Equal((player.Data.DefaultOutfit.ColorId, player.Data.PlayerName), (PlayerPrefs.GetInt("QC_SavedColor"), PlayerPrefs.GetString("QC_SavedName")));
        Assert.Empty(Game.Chat.chatLog);
    }

    [Fact]
    public void HandFix_TurnsARedHandGreenKeepingItsAlphaAtColour18()
    {
        Game.Start();
        Game.Send("/color 18");
        // The recolour happens during a frame, so one frame runs before the hand is read; the
        // expected alpha of 0.5 is the hand's own.
        PlayerLoop.Run(1);
        Assert.Equal(new Color(0.10f, 0.55f, 0.27f, 0.5f), Game.Hand.color);
    }
}
