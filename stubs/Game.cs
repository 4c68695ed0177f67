// Stand-in for the game's own classes that the plug-in uses, which can't run here: the local
// player and its outfit, the cosmetics catalogue and the chat. The game server isn't rebuilt, so
// each command applies at once without its checks, and the store answers unpaid: only free
// cosmetics count as unlocked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

public class DestroyableSingleton<T>
{
    public static T Instance { get; set; }
}

public class PlayerOutfit
{
    public int ColorId;
    public string HatId, VisorId, SkinId, PetId, NamePlateId;
}

public class PlayerInfo
{
    public string PlayerName;
    public PlayerOutfit DefaultOutfit = new();
}

public class CosmeticsLayer
{
    public TextMeshPro nameText = new();
}

public class PlayerControl : MonoBehaviour
{
    public static PlayerControl LocalPlayer;

    public PlayerInfo Data = new();
    public CosmeticsLayer cosmetics = new();

    public PlayerControl(IntPtr ptr) : base(ptr) { }

    public void CmdCheckColor(byte bodyColor) => Data.DefaultOutfit.ColorId = bodyColor;

    public void SetHat(string hatId, int colorId) => Data.DefaultOutfit.HatId = hatId;

    public void SetVisor(string visorId, int colorId) => Data.DefaultOutfit.VisorId = visorId;

    public void SetSkin(string skinId, int colorId) => Data.DefaultOutfit.SkinId = skinId;

    public void SetPet(string petId, int colorId) => Data.DefaultOutfit.PetId = petId;

    public void SetNamePlate(string namePlateId) => Data.DefaultOutfit.NamePlateId = namePlateId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate() { }
}

public class CosmeticData
{
    public CosmeticData(string productId, bool free = true) { ProductId = productId; Free = free; }

    public string ProductId;
    public bool Free;
}

public class HatManager : DestroyableSingleton<HatManager>
{
    public readonly List<CosmeticData> allHats = new(), allVisors = new(), allSkins = new(), allPets = new(), allNamePlates = new();

    private static Il2CppReferenceArray<CosmeticData> Unlocked(List<CosmeticData> all) => new(all.Where(c => c.Free).ToArray());

    public Il2CppReferenceArray<CosmeticData> GetUnlockedHats() => Unlocked(allHats);

    public Il2CppReferenceArray<CosmeticData> GetUnlockedVisors() => Unlocked(allVisors);

    public Il2CppReferenceArray<CosmeticData> GetUnlockedSkins() => Unlocked(allSkins);

    public Il2CppReferenceArray<CosmeticData> GetUnlockedPets() => Unlocked(allPets);

    public Il2CppReferenceArray<CosmeticData> GetUnlockedNamePlates() => Unlocked(allNamePlates);
}

public class HudManager : DestroyableSingleton<HudManager>
{
    public ChatController Chat = new();
}

public class FreeChatInputField
{
    public string text { get; set; } = "";
}

public class ChatController
{
    public FreeChatInputField freeChatField = new();
    public readonly List<string> chatLog = new();

    public bool Visible { get; private set; } = true;

    public void AddChat(PlayerControl sourcePlayer, string chatText, bool censor) =>
        chatLog.Add($"{sourcePlayer.Data.PlayerName}: {chatText}");

    public void SetVisible(bool visible) => Visible = visible;

    /// <summary>Sends the field's text as the local player's chat line and clears the field.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendChat()
    {
        AddChat(PlayerControl.LocalPlayer, freeChatField.text, false);
        freeChatField.text = "";
    }
}
