/*
 * Pins down the rules the job tests depend on: which chat lines stay ordinary, how a query picks
 * an item, how names count as blank, how long the welcome keeps retrying, and which sprites the
 * hand fix recolours. Each test starts from Game.Start and calls CustomizerLogic directly or goes
 * through chat and frames.
 */
using System.Linq;
using QuickCustomizer;
using UnityEngine;
using Xunit;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Chat_WhatNoCommandHandlesGoesOutAsAnOrdinaryLine()
    {
        Game.Start();
        // An unparsable colour, an empty query, an unknown command, a query with no match and a
        // paid item all fall through to ordinary chat, and the hat stays null.
        foreach (var text in new[] { "/color abc", "/hat ", "/dance", "/hat no_such_hat", "/hat paid", "hello" })
        {
            Game.Send(text);
            Assert.Equal("Player: " + text, Game.Chat.chatLog.Last());
        }
        Assert.True(Game.Chat.Visible);
        Assert.Null(PlayerControl.LocalPlayer.Data.DefaultOutfit.HatId);
    }

    [Fact]
    public void SetCosmeticByQuery_TakesTheFirstMatchAndRefusesAnUnknownType()
    {
        var player = Game.Start();
        // "HAT_" matches every free hat regardless of case, so the first in catalog order,
        // hat_plain, is equipped.
        Assert.True(CustomizerLogic.SetCosmeticByQuery("hat", "HAT_"));
        Assert.Equal("hat_plain", player.Data.DefaultOutfit.HatId);
        // An unknown type returns false even with an empty query.
        Assert.False(CustomizerLogic.SetCosmeticByQuery("shoe", ""));
    }

    [Fact]
    public void SetName_TurnsEmptyBlankAndInvisibleNamesIntoTheBlankNameAndIgnoresNull()
    {
        var player = Game.Start();
        foreach (var name in new[] { "", "BLANK", "\u2800", "\u200B", "\u00AD" })
        {
            // Reset before each try so every blank form has to change the name itself.
            player.Data.PlayerName = player.cosmetics.nameText.text = "Player";
            CustomizerLogic.SetName(name);
            Assert.Equal(("\u3164", "\u3164"), (player.Data.PlayerName, player.cosmetics.nameText.text));
        }
        // Null leaves the previous name in place.
        CustomizerLogic.SetName(null);
        Assert.Equal("\u3164", player.Data.PlayerName);
    }

    [Fact]
    public void Welcome_RetriesWhileTheChatIsMissingAndGivesUpAfterThe16thTry()
    {
        // Tries come every 25 or 26 frames: the 15th by frame 391, the 16th from frame 400 to 417,
        // and a 17th would come by frame 443.
        foreach (var (missingFrames, posted) in new[] { (395, true), (420, false) })
        {
            Game.Start();
            var hud = HudManager.Instance;
            HudManager.Instance = null;
            PlayerLoop.Run(missingFrames - 1);
            HudManager.Instance = hud;
            PlayerLoop.Run(60);
            Assert.Equal(posted ? 1 : 0, Game.WelcomeLines);
        }
    }

    [Fact]
    public void HandFix_LeavesColoursBelow18AndHandsThatAreNotRedAlone()
    {
        Game.Start();
        var red = Game.Hand.color;
        Game.Send("/color 17");
        PlayerLoop.Run(1);
        // Colour 17 leaves the red hand unchanged.
        Assert.Equal(red, Game.Hand.color);

        var yellow = Game.Hand.color = new Color(0.9f, 0.8f, 0.1f, 1f);
        var darkRed = new Color(0.5f, 0.1f, 0.1f, 1f);
        var leftHand = new GameObject("LeftHand").AddComponent<SpriteRenderer>();
        var sleeve = new GameObject("Sleeve").AddComponent<SpriteRenderer>();
        (leftHand.color, sleeve.color) = (darkRed, red);
        Game.Send("/color 18");
        PlayerLoop.Run(1);
        // A yellow object named Hand, a dark red LeftHand and a red Sleeve all stay as they are,
        // so only a red object named Hand is recoloured.
        Assert.Equal((yellow, darkRed, red), (Game.Hand.color, leftHand.color, sleeve.color));
    }
}
