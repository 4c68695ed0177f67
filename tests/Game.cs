using System;
using System.IO;
using System.Linq;
using QuickCustomizer;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Joins the plug-in as the example host does: the stand-in game, Plugin.Load() once for the run,
/// frames through PlayerLoop and chat through ChatController.SendChat.
/// </summary>
static class Game
{
    public static readonly string LoadLog;
    public static SpriteRenderer Hand;

    static Game()
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        new Plugin().Load();
        Console.SetOut(console);
        LoadLog = log.ToString();
    }

    public static HatManager Hats => HatManager.Instance;

    public static ChatController Chat => HudManager.Instance.Chat;

    /// <summary>
    /// A new game beside the plug-in's UI object: PlayerPrefs in a new empty file, each kind of
    /// cosmetic as KIND_plain, KIND_with_a_long_id and a paid KIND_paid, a red hand at half alpha,
    /// and a local player spawned with one frame run.
    /// </summary>
    public static PlayerControl Start()
    {
        PlayerPrefs.FilePath = Path.GetTempFileName();
        foreach (var component in UnityEngine.Object.FindObjectsOfType<Component>().Where(c => c is not CustomizerUIComponent))
            UnityEngine.Object.Destroy(component.gameObject);
        PlayerControl.LocalPlayer = null;
        CustomizerUIComponent.showMenu = false;
        HatManager.Instance = new HatManager();
        foreach (var (list, kind) in new[] { (Hats.allHats, "hat"), (Hats.allVisors, "visor"), (Hats.allSkins, "skin"), (Hats.allPets, "pet"), (Hats.allNamePlates, "nameplate") })
            list.AddRange(new CosmeticData[] { new(kind + "_plain"), new(kind + "_with_a_long_id"), new(kind + "_paid", free: false) });
        HudManager.Instance = new HudManager();
        Hand = new GameObject("Hand").AddComponent<SpriteRenderer>();
        Hand.color = new Color(0.9f, 0.1f, 0.1f, 0.5f);
        return Spawn();
    }

    /// <summary>Replaces the local player with a new one named "Player", as joining a lobby does.</summary>
    public static PlayerControl Spawn()
    {
        if (PlayerControl.LocalPlayer != null)
            UnityEngine.Object.Destroy(PlayerControl.LocalPlayer.gameObject);
        var player = PlayerControl.LocalPlayer = new GameObject("Player").AddComponent<PlayerControl>();
        player.Data.PlayerName = "Player";
        PlayerLoop.Run(1);
        return player;
    }

    /// <summary>Reads PlayerPrefs back from their file, as the next run of the game does.</summary>
    public static void Restart() => PlayerPrefs.FilePath = PlayerPrefs.FilePath;

    public static void Send(string text)
    {
        Chat.freeChatField.text = text;
        Chat.SendChat();
    }

    public static bool Shows(string text) => GUI.Drawn.Any(drawn => drawn.Text == text);

    public static int WelcomeLines => Chat.chatLog.Count(line => line.Contains("[QuickCustomizer] Press F1 for menu."));
}
