// The example host: sets up the stand-in game, loads the plug-in as BepInEx does, then runs one
// second of frames for each line typed and prints what the game shows.
using System;
using System.Linq;
using QuickCustomizer;
using UnityEngine;

// Every Run below advances this many frames, so each typed line moves the game on by the same step
// before Print shows the result.
const int SecondOfFrames = 50;

var hatManager = HatManager.Instance = new HatManager();
// Each catalog has two free items and one made with free: false; only unlocked items are listed,
// so a long id such as hat_crown_of_the_old_kings appears cut to "hat_crown_of_t..".
hatManager.allHats.AddRange(new CosmeticData[] { new("hat_cowboy"), new("hat_crown_of_the_old_kings"), new("hat_golden_halo", free: false) });
hatManager.allVisors.AddRange(new CosmeticData[] { new("visor_shades"), new("visor_monocle"), new("visor_diamond", free: false) });
hatManager.allSkins.AddRange(new CosmeticData[] { new("skin_suit"), new("skin_astronaut_winter_edition"), new("skin_gold", free: false) });
hatManager.allPets.AddRange(new CosmeticData[] { new("pet_dog"), new("pet_robot"), new("pet_dragon", free: false) });
hatManager.allNamePlates.AddRange(new CosmeticData[] { new("nameplate_stars"), new("nameplate_space"), new("nameplate_royal", free: false) });
var chat = (HudManager.Instance = new HudManager()).Chat;
// Named Hand and coloured red, so "/color 18" turns it green on the next frame; the tests show
// that a red object with another name is left alone.
var hand = new GameObject("Hand").AddComponent<SpriteRenderer>();
hand.color = new Color(0.78f, 0.08f, 0.08f, 1f);
Spawn();

new Plugin().Load();

int chatPrinted = 0;
PlayerLoop.Run(SecondOfFrames);
Print();
for (string line; (line = Console.ReadLine()) != null;)
{
    Console.WriteLine("> " + line);
    // Typing F1 presses that key, and "click Hats" clicks the drawn text Hats.
    var key = line == "F1" ? KeyCode.F1 : KeyCode.None;
    string click = line.StartsWith("click ") ? line.Substring(6) : null;
    if (line == "leave")
    {
        // After leave, pressing F1 shows the join-a-game prompt instead of the tabs.
        if (PlayerControl.LocalPlayer != null)
            UnityEngine.Object.Destroy(PlayerControl.LocalPlayer.gameObject);
        PlayerControl.LocalPlayer = null;
    }
    else if (line == "spawn")
        Spawn();
    else if (key == KeyCode.None && click == null)
    {
        chat.freeChatField.text = line;
        chat.SendChat();
    }
    PlayerLoop.Run(SecondOfFrames, key, click);
    Print();
}

void Spawn()
{
    var player = new GameObject("Player").AddComponent<PlayerControl>();
    player.Data.PlayerName = "Player";
    PlayerControl.LocalPlayer = player;
}

void Print()
{
    foreach (var drawn in GUI.Drawn)
        Console.WriteLine(drawn);
    // Only lines added since the last Print are shown.
    foreach (var chatLine in chat.chatLog.Skip(chatPrinted))
        Console.WriteLine("chat: " + chatLine);
    chatPrinted = chat.chatLog.Count;
    var player = PlayerControl.LocalPlayer;
    // outfit is null when there is no player, and the check below tests player before using it.
    var outfit = player?.Data.DefaultOutfit;
    Console.WriteLine(player == null ? "no local player" :
        $"player: name '{player.Data.PlayerName}', color {outfit.ColorId}, hat {outfit.HatId}, visor {outfit.VisorId}, " +
        $"skin {outfit.SkinId}, pet {outfit.PetId}, nameplate {outfit.NamePlateId}; hand {hand.color}");
}
