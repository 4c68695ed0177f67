/*
 * Adds a wardrobe for the game's local player as an IL2CPP BepInEx plugin. Plugin.Load registers
 * CustomizerUIComponent with IL2CPP and applies the Harmony patches. The FixedUpdate postfix
 * creates that component once, and each time a new local player object appears it resets the
 * welcome state and reapplies saved choices. The component's OnGUI draws an F1-toggled tab window
 * whose buttons call CustomizerLogic or PlayerControl setters, while the SendChat prefix routes
 * slash commands to CustomizerLogic.HandleChatCommand. Choices made from the window or by command
 * are written to PlayerPrefs under QC_Saved* keys, which ApplySavedCustomization reads back on the
 * next spawn.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using TMPro;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace QuickCustomizer
{
    /// <summary>
    /// Unity component that polls input each frame and draws the immediate-mode GUI; all of its
    /// state is static, so every instance shares it and it persists between frames.
    /// </summary>
    public class CustomizerUIComponent : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop wraps the native object through this pointer constructor; the
        /// ClassInjector registration in Plugin.Load relies on it.
        /// </summary>
        public CustomizerUIComponent(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Public so other code can open or close the window; Update flips it on F1 and both Close
        /// Menu buttons clear it.
        /// </summary>
        public static bool showMenu = false;
        /// <summary>
        /// Starts true and is set true again by ResetWelcomeBanner for each new local player; only
        /// the banner's button clears it.
        /// </summary>
        private static bool showWelcomeBanner = true;
        /// <summary>
        /// Index into tabNames; OnGUI and GetContentHeight both branch on its value, so the numbers
        /// 0–6 must stay in step with the order of tabNames.
        /// </summary>
        private static int selectedTab = 0;
        private static readonly string[] tabNames = new string[] { "Colors", "Hats", "Visors", "Skins", "Pets", "Nameplates", "Profile" };
        /// <summary>
        /// Shared by all tabs and zeroed whenever a tab button is clicked, so a newly picked tab
        /// opens at its top.
        /// </summary>
        private static Vector2 scrollPos = Vector2.zero;

        /// <summary>
        /// Set by ResetWelcomeBanner; while true, Update keeps retrying SendWelcomeToChat until it
        /// succeeds or the retry cap is passed.
        /// </summary>
        private static bool pendingWelcomeChat = false;
        /// <summary>
        /// Seconds left until the next chat attempt, counted down by frame time in Update.
        /// </summary>
        private static float chatRetryTimer = 0f;
        /// <summary>
        /// Attempts made in the current welcome cycle; once it exceeds 15, Update stops trying.
        /// </summary>
        private static int chatRetryCount = 0;

        // Cached cosmetics
        private static List<string> unlockedHats = new List<string>();
        /// <summary>
        /// Like unlockedHats above, these hold product-id snapshots filled by CacheCosmetics when
        /// the window opens; the grids draw from them instead of querying HatManager every frame,
        /// so items unlocked while the window is open appear only after it is reopened.
        /// </summary>
        private static List<string> unlockedVisors = new List<string>();
        private static List<string> unlockedSkins = new List<string>();
        private static List<string> unlockedPets = new List<string>();
        private static List<string> unlockedNamePlates = new List<string>();

        /// <summary>
        /// Runs every frame in a fixed order: the F1 toggle, then the welcome-chat countdown, then
        /// the hand recolouring.
        /// </summary>
        private void Update()
        {
            // Toggle visibility using F1 key
            if (UnityEngine.Input.GetKeyDown(KeyCode.F1))
            {
                showMenu = !showMenu;
                if (showMenu)
                {
                    // Only the opening press rebuilds the lists, so each opening shows a fresh
                    // snapshot of what is unlocked.
                    CacheCosmetics();
                }
            }

            // Delayed welcome chat posting (retries until chat is ready)
            if (pendingWelcomeChat)
            {
                chatRetryTimer -= UnityEngine.Time.deltaTime;
                if (chatRetryTimer <= 0f)
                {
                    // The timer is reset before the attempt, so tries are 0.5 s apart;
                    // ResetWelcomeBanner also starts it at 0.5, so the first try comes half a
                    // second after a spawn.
                    chatRetryTimer = 0.5f;
                    // The count rises before the check, so attempts 1 through 16 are made; after
                    // the 16th, at 16 × 0.5 = 8 s, the loop ends even if posting failed.
                    chatRetryCount++;
                    
                    // Try posting every 0.5 seconds for up to ~8 seconds until local player is loaded
                    if (SendWelcomeToChat() || chatRetryCount > 15)
                    {
                        // Cleared on success and on giving up alike, so this loop posts the
                        // message at most once per reset.
                        pendingWelcomeChat = false;
                    }
                }
            }

            // Continuously correct the hand tint for Fortegreen and higher color IDs
            FixFortegreenHand();
        }

        /// <summary>
        /// Called from Update every frame; it recolours hand sprites only while the local player's
        /// default color id is 18 or higher, and any exception is swallowed so a half-loaded player
        /// cannot break Update.
        /// </summary>
        private static void FixFortegreenHand()
        {
            try
            {
                if (PlayerControl.LocalPlayer != null && PlayerControl.LocalPlayer.Data != null)
                {
                    // Reads the default outfit's color, so the check follows the chosen color
                    // rather than any temporary appearance.
                    byte colorId = (byte)PlayerControl.LocalPlayer.Data.DefaultOutfit.ColorId;
                    // Below 18, no renderer is touched.
                    if (colorId >= 18)
                    {
                        // Find sprite renderers whose object name contains "hand"
                        SpriteRenderer[] renderers = UnityEngine.Object.FindObjectsOfType<SpriteRenderer>();
                        // FindObjectsOfType returns active SpriteRenderers across loaded scenes,
                        // so any object whose name contains "hand", in any case, is a candidate,
                        // not just the local player's.
                        foreach (var r in renderers)
                        {
                            if (r != null && r.gameObject.name.IndexOf("hand", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                Color c = r.color;
                                // Only strongly red colours are replaced: (0.9, 0.1, 0.1) passes,
                                // while (0.6, 0.2, 0.2) fails on red; the original alpha is kept
                                // in the new colour.
                                if (c.r > 0.7f && c.g < 0.3f) // reddish tint
                                {
                                    r.color = new Color(0.10f, 0.55f, 0.27f, c.a);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Called by PlayerSpawnPatch whenever a new LocalPlayer object is seen; it shows the
        /// banner again and restarts the chat retry cycle from zero attempts.
        /// </summary>
        public static void ResetWelcomeBanner()
        {
            showWelcomeBanner = true;
            pendingWelcomeChat = true;
            chatRetryTimer = 0.5f;
            chatRetryCount = 0;
        }

        /// <summary>
        /// Returns true only when the HUD, its chat and the local player all exist and AddChat did
        /// not throw; Update treats false as a reason to retry, while /help ignores the result.
        /// </summary>
        public static bool SendWelcomeToChat()
        {
            try
            {
                string welcomeMsg = "[QuickCustomizer] Press F1 for menu. Chat commands: /color, /name, /hat, /visor, /skin, /pet, /blank, /random, /help";
                if (DestroyableSingleton<HudManager>.Instance != null && DestroyableSingleton<HudManager>.Instance.Chat != null)
                {
                    if (PlayerControl.LocalPlayer != null)
                    {
                        // The message is added to the chat with the local player as its sender.
                        DestroyableSingleton<HudManager>.Instance.Chat.AddChat(PlayerControl.LocalPlayer, welcomeMsg, true);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// All five lists are cleared first, so if HatManager is missing or a call throws, the
        /// grids show only what was gathered up to that point, never stale ids. Null entries are
        /// skipped and only ProductId strings are kept.
        /// </summary>
        private static void CacheCosmetics()
        {
            try
            {
                unlockedHats.Clear();
                unlockedVisors.Clear();
                unlockedSkins.Clear();
                unlockedPets.Clear();
                unlockedNamePlates.Clear();

                if (DestroyableSingleton<HatManager>.Instance != null)
                {
                    var hats = DestroyableSingleton<HatManager>.Instance.GetUnlockedHats();
                    if (hats != null)
                        foreach (var h in hats) if (h != null) unlockedHats.Add(h.ProductId);

                    var visors = DestroyableSingleton<HatManager>.Instance.GetUnlockedVisors();
                    if (visors != null)
                        foreach (var v in visors) if (v != null) unlockedVisors.Add(v.ProductId);

                    var skins = DestroyableSingleton<HatManager>.Instance.GetUnlockedSkins();
                    if (skins != null)
                        foreach (var s in skins) if (s != null) unlockedSkins.Add(s.ProductId);

                    var pets = DestroyableSingleton<HatManager>.Instance.GetUnlockedPets();
                    if (pets != null)
                        foreach (var p in pets) if (p != null) unlockedPets.Add(p.ProductId);

                    // NamePlates
                    try
                    {
                        // Nameplates get their own try, so a failure here leaves the hat, visor,
                        // skin and pet lists already filled.
                        var nameplates = DestroyableSingleton<HatManager>.Instance.GetUnlockedNamePlates();
                        if (nameplates != null)
                            foreach (var n in nameplates) if (n != null) unlockedNamePlates.Add(n.ProductId);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Unity's immediate-mode GUI callback, which can run several times per frame: the hint
        /// label is always drawn, the banner only while a local player exists, and the window only
        /// while showMenu is true. Button clicks act right inside this call.
        /// </summary>
        private void OnGUI()
        {
            // Persistent watermark / hint
            GUI.Label(new Rect(20, 20, 1000, 40), "<size=14><color=yellow>[QuickCustomizer] Press 'F1' for Wardrobe | Use /color, /name, /hat, /visor, /skin, /pet, /blank, /random</color></size>");

            // Welcome / Info Banner
            if (showWelcomeBanner && PlayerControl.LocalPlayer != null)
            {
                // Centres a 500×280 box; on a 1920×1080 screen its top-left is (960 − 250, 540 −
                // 140) = (710, 400).
                Rect welcomeRect = new Rect(UnityEngine.Screen.width / 2f - 250, UnityEngine.Screen.height / 2f - 140, 500, 280);
                GUI.Box(welcomeRect, "Welcome to QuickCustomizer!");
                // BeginGroup makes the following rects relative to the box, inset by 20 px and
                // placed below the title; it is paired with the EndGroup inside this block.
                GUI.BeginGroup(new Rect(welcomeRect.x + 20, welcomeRect.y + 35, welcomeRect.width - 40, welcomeRect.height - 45));
                GUI.Label(new Rect(0, 5, 460, 160), "<b>You're running QuickCustomizer!</b>\n\n" +
                    "• Press <b><color=yellow>F1</color></b> anytime for the wardrobe menu.\n" +
                    "• Chat commands: <color=cyan>/color</color>, <color=cyan>/name</color>, <color=cyan>/hat</color>, <color=cyan>/visor</color>, <color=cyan>/skin</color>, <color=cyan>/pet</color>, <color=cyan>/blank</color>, <color=cyan>/random</color>\n" +
                    "• Fortegreen hand fix & blank name support active!");
                if (GUI.Button(new Rect(130, 185, 200, 35), "Got it, let's play!"))
                {
                    showWelcomeBanner = false;
                }
                GUI.EndGroup();
            }

            // Everything below draws the wardrobe window.
            if (!showMenu) return;

            Rect windowRect = new Rect(150, 130, 540, 460);
            GUI.Box(windowRect, "Wardrobe Customizer [QuickCustomizer]");

            // Check if LocalPlayer is null or not initialized properly (e.g. in main menu not inside a lobby/game)
            if (PlayerControl.LocalPlayer == null)
            {
                // Without a local player, no setter can act, so only a message and a close button
                // are drawn, and the method closes its own group and returns.
                GUI.BeginGroup(new Rect(windowRect.x + 10, windowRect.y + 25, windowRect.width - 20, windowRect.height - 35));
                GUI.Label(new Rect(10, 60, 500, 50), "<color=red><b>Please join a Lobby or Freeplay game first!</b>\nCosmetics and name customization require an active player instance.</color>");
                if (GUI.Button(new Rect(10, windowRect.height - 75, windowRect.width - 40, 32), "Close Menu"))
                {
                    showMenu = false;
                }
                GUI.EndGroup();
                return;
            }

            // This group is closed after the try/catch, so an exception in the tab code still
            // reaches EndGroup.
            GUI.BeginGroup(new Rect(windowRect.x + 10, windowRect.y + 25, windowRect.width - 20, windowRect.height - 35));

            try
            {
                // Tabs
                float tabWidth = (windowRect.width - 20) / tabNames.Length;
                // Each tab is (540 − 20) / 7 ≈ 74.3 px wide, and every button is 2 px narrower to
                // leave a gap.
                for (int i = 0; i < tabNames.Length; i++)
                {
                    if (GUI.Button(new Rect(i * tabWidth, 10, tabWidth - 2, 30), tabNames[i]))
                    {
                        selectedTab = i;
                        scrollPos = Vector2.zero;
                    }
                }

                // Scroll View
                float scrollHeight = 310f;
                float scrollWidth = windowRect.width - 25;
                
                // The first rect is the visible 310 px area; the content rect's height from
                // GetContentHeight decides how far the view can scroll.
                scrollPos = GUI.BeginScrollView(new Rect(0, 55, scrollWidth, scrollHeight), scrollPos, new Rect(0, 0, scrollWidth - 20, GetContentHeight()));

                if (selectedTab == 0) // Colors
                {
                    GUI.Label(new Rect(0, 0, 400, 25), "Select Color ID (0 - 18) [18 = Fortegreen, /color 31 for Fortegreen]:");
                    int columns = 6;
                    // Lays ids 0–18 out in rows of six, with i stepping 0, 6, 12, 18. For example,
                    // id 13 is at j = 1, so x = 72 and y = 30 + 2 × 35 = 100, and the last row
                    // holds only id 18.
                    for (int i = 0; i < 19; i += columns)
                    {
                        for (int j = 0; j < columns; j++)
                        {
                            int colorId = i + j;
                            if (colorId < 19)
                            {
                                float x = (j * 72);
                                float y = 30 + (i / columns * 35);
                                string btnLabel = colorId == 18 ? "Fortegreen" : $"Color {colorId}";
                                if (GUI.Button(new Rect(x, y, 68, 30), btnLabel))
                                {
                                    // The chosen id is saved at once, so the next spawn reapplies
                                    // it through ApplySavedCustomization.
                                    CustomizerLogic.SetColor((byte)colorId);
                                    PlayerPrefs.SetInt("QC_SavedColor", colorId);
                                    PlayerPrefs.Save();
                                }
                            }
                        }
                    }
                }
                else if (selectedTab == 1) // Hats
                {
                    // Each grid passes an equip action that applies the id and stores it under its
                    // own PlayerPrefs key; ApplySavedCustomization reads these same keys, so the
                    // names must match there.
                    DrawItemGrid(unlockedHats, "Hat", (id) => {
                        PlayerControl.LocalPlayer?.SetHat(id, 0);
                        PlayerPrefs.SetString("QC_SavedHat", id);
                        PlayerPrefs.Save();
                    });
                }
                else if (selectedTab == 2) // Visors
                {
                    DrawItemGrid(unlockedVisors, "Visor", (id) => {
                        PlayerControl.LocalPlayer?.SetVisor(id, 0);
                        PlayerPrefs.SetString("QC_SavedVisor", id);
                        PlayerPrefs.Save();
                    });
                }
                else if (selectedTab == 3) // Skins
                {
                    DrawItemGrid(unlockedSkins, "Skin", (id) => {
                        PlayerControl.LocalPlayer?.SetSkin(id, 0);
                        PlayerPrefs.SetString("QC_SavedSkin", id);
                        PlayerPrefs.Save();
                    });
                }
                else if (selectedTab == 4) // Pets
                {
                    DrawItemGrid(unlockedPets, "Pet", (id) => {
                        PlayerControl.LocalPlayer?.SetPet(id, 0);
                        PlayerPrefs.SetString("QC_SavedPet", id);
                        PlayerPrefs.Save();
                    });
                }
                else if (selectedTab == 5) // Nameplates
                {
                    DrawItemGrid(unlockedNamePlates, "Nameplate", (id) => {
                        // Nameplates go through CustomizerLogic.SetNamePlate, which has a
                        // reflection fallback, rather than calling PlayerControl directly.
                        CustomizerLogic.SetNamePlate(id);
                        PlayerPrefs.SetString("QC_SavedNamePlate", id);
                        PlayerPrefs.Save();
                    });
                }
                else if (selectedTab == 6) // Profile
                {
                    GUI.Label(new Rect(0, 0, 400, 25), "<b>Choose Display Name:</b>");
                    string[] presetNames = new string[] { "PixelRunner", "PXR", "Crewmate", "Impostor", "Player", "Pro", "Guest", "Host", "Sus", "Blank", "???" };
                    int cols = 3;
                    float btnW = 145;
                    float btnH = 35;
                    float gapX = 10;
                    float gapY = 8;
                    for (int i = 0; i < presetNames.Length; i++)
                    {
                        // Three columns: for index 4, the row is 1, x = 1 × (145 + 10) = 155 and y
                        // = 32 + 1 × (35 + 8) = 75.
                        int r = i / cols;
                        float x = (i % cols) * (btnW + gapX);
                        float y = 32f + r * (btnH + gapY);
                        string pName = presetNames[i];
                        string nameToApply = pName == "Blank" ? "\u3164" : pName;
                        if (GUI.Button(new Rect(x, y, btnW, btnH), pName))
                        {
                            CustomizerLogic.SetName(nameToApply);
                            PlayerPrefs.SetString("QC_SavedName", nameToApply);
                            PlayerPrefs.Save();
                        }
                    }
                }

                // Must close before the Close Menu button, so that button is positioned within the
                // group rather than inside the scroll content.
                GUI.EndScrollView();

                // y = 460 − 75 = 385 within the group, just below the scroll area, which ends at
                // 55 + 310 = 365.
                if (GUI.Button(new Rect(10, windowRect.height - 75, windowRect.width - 40, 32), "Close Menu"))
                {
                    showMenu = false;
                }
            }
            catch (Exception ex)
            {
                // Shows the exception text inside the window instead of letting it escape OnGUI.
                GUI.Label(new Rect(10, 60, 400, 100), "UI Error: " + ex.Message);
            }

            GUI.EndGroup();
        }

        /// <summary>
        /// Returns the scrollable height for the selected tab: fixed heights for Colors and
        /// Profile, and for grids three items per row at 38 px (a 32 px button plus a 6 px gap)
        /// plus 40 px, never below 300. With 20 items that is ceil(20 / 3) = 7 rows, so 7 × 38 + 40
        /// = 306.
        /// </summary>
        private static float GetContentHeight()
        {
            if (selectedTab == 0) return 220;
            if (selectedTab == 6) return 280;
            
            // Tab 5, and any value not handled above, uses the nameplate list.
            List<string> list = selectedTab == 1 ? unlockedHats : (selectedTab == 2 ? unlockedVisors : (selectedTab == 3 ? unlockedSkins : (selectedTab == 4 ? unlockedPets : unlockedNamePlates)));
            int count = list?.Count ?? 0;
            int rows = (int)Mathf.Ceil(count / 3.0f);
            return Mathf.Max(300, rows * 38 + 40);
        }

        /// <summary>
        /// Draws one button per id in three 150 px columns and calls equipAction with the full id
        /// of the clicked button; the caller decides what equipping and saving mean.
        /// </summary>
        private static void DrawItemGrid(List<string> items, string labelName, Action<string> equipAction)
        {
            GUI.Label(new Rect(0, 0, 400, 25), $"Select Unlocked {labelName} ({items.Count}):");
            if (items == null || items.Count == 0)
            {
                GUI.Label(new Rect(0, 35, 400, 25), "No unlocked " + labelName.ToLower() + "s found.");
                return;
            }

            int cols = 3;
            float itemW = 150;
            float itemH = 32;
            float gapX = 10;
            float gapY = 6;

            for (int i = 0; i < items.Count; i++)
            {
                int row = i / cols;
                float x = (i % cols) * (itemW + gapX);
                float y = 30f + (row * (itemH + gapY));

                string fullId = items[i];
                // Ids longer than 16 characters are cut to 14 plus "..", so a 20-character id
                // shows as 16 characters; a click still passes the full id.
                string display = fullId.Length > 16 ? fullId.Substring(0, 14) + ".." : fullId;

                if (GUI.Button(new Rect(x, y, itemW, itemH), display))
                {
                    equipAction?.Invoke(fullId);
                }
            }
        }
    }

    /// <summary>
    /// BepInEx entry point; the GUID here is the same string used for the Harmony instance, and
    /// BepInProcess limits loading to the named executable.
    /// </summary>
    [BepInPlugin("com.quickcustomizer.mod", "QuickCustomizer", "4.0.0")]
    [BepInProcess("Among Us.exe")]
    public class Plugin : BasePlugin
    {
        public Harmony Harmony { get; } = new Harmony("com.quickcustomizer.mod");

        /// <summary>
        /// PatchAll applies this assembly's [HarmonyPatch] classes, such as PlayerSpawnPatch and
        /// ChatCommandPatch, and the component type is registered with IL2CPP before
        /// PlayerSpawnPatch can AddComponent it.
        /// </summary>
        public override void Load()
        {
            Harmony.PatchAll();
            ClassInjector.RegisterTypeInIl2Cpp<CustomizerUIComponent>();
            Log.LogInfo("QuickCustomizer loaded successfully!");
        }
    }

    /// <summary>
    /// Helpers shared by the window and the chat commands; the setters check for a local player
    /// themselves, so callers may invoke them at any time.
    /// </summary>
    public static class CustomizerLogic
    {
        public static void SetColor(byte colorId)
        {
            if (PlayerControl.LocalPlayer == null) return;
            // The id is forwarded as given; callers cast their int values to byte before this
            // point.
            PlayerControl.LocalPlayer.CmdCheckColor(colorId);
        }

        public static void SetName(string newName)
        {
            if (newName == null) return;
            string safeName = newName;
            if (string.IsNullOrEmpty(safeName) || safeName.Equals("blank", StringComparison.OrdinalIgnoreCase) || safeName == "⠀" || safeName == "\u200B" || safeName == "\u00AD")
            {
                safeName = "\u3164";
            }

            if (PlayerControl.LocalPlayer != null && PlayerControl.LocalPlayer.Data != null)
            {
                PlayerControl.LocalPlayer.Data.PlayerName = safeName;

                try
                {
                    // The label update has its own try, so a failure there keeps the data change
                    // already made.
                    if (PlayerControl.LocalPlayer.cosmetics != null && PlayerControl.LocalPlayer.cosmetics.nameText != null)
                    {
                        PlayerControl.LocalPlayer.cosmetics.nameText.text = safeName;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Tries the direct call first and, if it throws, looks up the same method by reflection
        /// and invokes it; errors in the fallback are swallowed.
        /// </summary>
        public static void SetNamePlate(string namePlateId)
        {
            if (PlayerControl.LocalPlayer == null) return;
            try
            {
                PlayerControl.LocalPlayer.SetNamePlate(namePlateId);
            }
            catch
            {
                try
                {
                    var method = PlayerControl.LocalPlayer.GetType().GetMethod("SetNamePlate", new[] { typeof(string) });
                    method?.Invoke(PlayerControl.LocalPlayer, new object[] { namePlateId });
                }
                catch { }
            }
        }

        /// <summary>
        /// Equips and saves the first unlocked item of the given type whose product id contains
        /// query, ignoring case, and returns true. An unknown type, no match, a missing manager or
        /// player, or an exception returns false. An empty query matches the first non-null item,
        /// since IndexOf of an empty string is 0.
        /// </summary>
        public static bool SetCosmeticByQuery(string type, string query)
        {
            if (PlayerControl.LocalPlayer == null || DestroyableSingleton<HatManager>.Instance == null) return false;
            try
            {
                // type is compared exactly, so it must be one of the five lowercase strings
                // HandleChatCommand passes.
                if (type == "hat")
                {
                    var hats = DestroyableSingleton<HatManager>.Instance.GetUnlockedHats();
                    if (hats != null)
                        foreach (var h in hats)
                            if (h != null && h.ProductId.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                PlayerControl.LocalPlayer.SetHat(h.ProductId, 0);
                                PlayerPrefs.SetString("QC_SavedHat", h.ProductId);
                                PlayerPrefs.Save();
                                return true;
                            }
                }
                else if (type == "visor")
                {
                    var visors = DestroyableSingleton<HatManager>.Instance.GetUnlockedVisors();
                    if (visors != null)
                        foreach (var v in visors)
                            if (v != null && v.ProductId.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                PlayerControl.LocalPlayer.SetVisor(v.ProductId, 0);
                                PlayerPrefs.SetString("QC_SavedVisor", v.ProductId);
                                PlayerPrefs.Save();
                                return true;
                            }
                }
                else if (type == "skin")
                {
                    var skins = DestroyableSingleton<HatManager>.Instance.GetUnlockedSkins();
                    if (skins != null)
                        foreach (var s in skins)
                            if (s != null && s.ProductId.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                PlayerControl.LocalPlayer.SetSkin(s.ProductId, 0);
                                PlayerPrefs.SetString("QC_SavedSkin", s.ProductId);
                                PlayerPrefs.Save();
                                return true;
                            }
                }
                else if (type == "pet")
                {
                    var pets = DestroyableSingleton<HatManager>.Instance.GetUnlockedPets();
                    if (pets != null)
                        foreach (var p in pets)
                            if (p != null && p.ProductId.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                PlayerControl.LocalPlayer.SetPet(p.ProductId, 0);
                                PlayerPrefs.SetString("QC_SavedPet", p.ProductId);
                                PlayerPrefs.Save();
                                return true;
                            }
                }
                else if (type == "nameplate")
                {
                    var nameplates = DestroyableSingleton<HatManager>.Instance.GetUnlockedNamePlates();
                    if (nameplates != null)
                        foreach (var n in nameplates)
                            if (n != null && n.ProductId.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // Uses the wrapper with its reflection fallback; the id is saved
                                // even if that call failed inside SetNamePlate.
                                SetNamePlate(n.ProductId);
                                PlayerPrefs.SetString("QC_SavedNamePlate", n.ProductId);
                                PlayerPrefs.Save();
                                return true;
                            }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reapplies each saved choice whose key exists, in the order color, hat, visor, skin, pet,
        /// nameplate, name; with a single outer try, an exception in one step skips all later ones.
        /// </summary>
        public static void ApplySavedCustomization()
        {
            if (PlayerControl.LocalPlayer == null) return;
            try
            {
                if (PlayerPrefs.HasKey("QC_SavedColor"))
                    SetColor((byte)PlayerPrefs.GetInt("QC_SavedColor"));
                if (PlayerPrefs.HasKey("QC_SavedHat"))
                    PlayerControl.LocalPlayer.SetHat(PlayerPrefs.GetString("QC_SavedHat"), 0);
                if (PlayerPrefs.HasKey("QC_SavedVisor"))
                    PlayerControl.LocalPlayer.SetVisor(PlayerPrefs.GetString("QC_SavedVisor"), 0);
                if (PlayerPrefs.HasKey("QC_SavedSkin"))
                    PlayerControl.LocalPlayer.SetSkin(PlayerPrefs.GetString("QC_SavedSkin"), 0);
                if (PlayerPrefs.HasKey("QC_SavedPet"))
                    PlayerControl.LocalPlayer.SetPet(PlayerPrefs.GetString("QC_SavedPet"), 0);
                if (PlayerPrefs.HasKey("QC_SavedNamePlate"))
                    SetNamePlate(PlayerPrefs.GetString("QC_SavedNamePlate"));
                if (PlayerPrefs.HasKey("QC_SavedName"))
                    SetName(PlayerPrefs.GetString("QC_SavedName"));
            }
            catch { }
        }

        /// <summary>
        /// Returns true when the message was consumed as a command, which makes ChatCommandPatch
        /// cancel the send. Prefixes are matched ignoring case and include the trailing space, so a
        /// bare "/hat" that arrives trimmed is not a command and is sent as normal chat.
        /// </summary>
        public static bool HandleChatCommand(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            
            if (message.StartsWith("/color ", StringComparison.OrdinalIgnoreCase))
            {
                // 7 is the length of "/color "; each Substring offset below equals the length of
                // its own prefix.
                string colorStr = message.Substring(7).Trim();
                // A non-numeric argument falls through to return false, so the text goes out as
                // chat. The byte cast wraps larger values, so 300 becomes 44, while the unwrapped
                // int is what gets saved.
                if (int.TryParse(colorStr, out int colorId))
                {
                    SetColor((byte)colorId);
                    PlayerPrefs.SetInt("QC_SavedColor", colorId);
                    PlayerPrefs.Save();
                    return true;
                }
            }
            else if (message.StartsWith("/name ", StringComparison.OrdinalIgnoreCase))
            {
                string nameStr = message.Substring(6).Trim();
                if (string.IsNullOrEmpty(nameStr) || nameStr.Equals("blank", StringComparison.OrdinalIgnoreCase))
                {
                    nameStr = "\u3164";
                }
                SetName(nameStr);
                PlayerPrefs.SetString("QC_SavedName", nameStr);
                PlayerPrefs.Save();
                // /name is always consumed, even when no local player exists and SetName changes
                // nothing.
                return true;
            }
            else if (message.StartsWith("/hat ", StringComparison.OrdinalIgnoreCase))
            {
                string query = message.Substring(5).Trim();
                return SetCosmeticByQuery("hat", query);
            }
            else if (message.StartsWith("/visor ", StringComparison.OrdinalIgnoreCase))
            {
                string query = message.Substring(7).Trim();
                return SetCosmeticByQuery("visor", query);
            }
            else if (message.StartsWith("/skin ", StringComparison.OrdinalIgnoreCase))
            {
                string query = message.Substring(6).Trim();
                return SetCosmeticByQuery("skin", query);
            }
            else if (message.StartsWith("/pet ", StringComparison.OrdinalIgnoreCase))
            {
                string query = message.Substring(5).Trim();
                return SetCosmeticByQuery("pet", query);
            }
            else if (message.StartsWith("/nameplate ", StringComparison.OrdinalIgnoreCase))
            {
                string query = message.Substring(11).Trim();
                return SetCosmeticByQuery("nameplate", query);
            }
            else if (message.Equals("/blank", StringComparison.OrdinalIgnoreCase) || message.Equals("/noname", StringComparison.OrdinalIgnoreCase))
            {
                SetName("\u3164");
                PlayerPrefs.SetString("QC_SavedName", "\u3164");
                PlayerPrefs.Save();
                return true;
            }
            else if (message.Equals("/random", StringComparison.OrdinalIgnoreCase))
            {
                // Next's upper bound is exclusive, so the color is 0–18, and the name is one of
                // seven entries; both are applied and then saved.
                System.Random rnd = new System.Random();
                byte r = (byte)rnd.Next(0, 19);
                SetColor(r);
                PlayerPrefs.SetInt("QC_SavedColor", r);

                string[] fakeNames = new string[] { "PixelRunner", "Crewmate", "Impostor", "Pro", "Sus", "\u3164", "Guest" };
                string chosenName = fakeNames[rnd.Next(fakeNames.Length)];
                SetName(chosenName);
                PlayerPrefs.SetString("QC_SavedName", chosenName);
                PlayerPrefs.Save();
                return true;
            }
            else if (message.Equals("/help", StringComparison.OrdinalIgnoreCase) || message.Equals("/info", StringComparison.OrdinalIgnoreCase))
            {
                // Reposts the welcome text; its result is ignored, so /help and /info are always
                // consumed.
                CustomizerUIComponent.SendWelcomeToChat();
                return true;
            }

            // Any other text returns false and is sent normally.
            return false;
        }
    }

    // Apply saved customizations on spawn
    [HarmonyPatch(typeof(PlayerControl), nameof(PlayerControl.FixedUpdate))]
    public static class PlayerSpawnPatch
    {
        /// <summary>
        /// Compared by reference with LocalPlayer; a new player object, for example after joining
        /// another lobby, differs from it and triggers a fresh apply.
        /// </summary>
        private static PlayerControl lastProcessedPlayer = null;
        /// <summary>
        /// Set before the object is created, so the UI object is made once per process, across
        /// scene changes.
        /// </summary>
        private static bool uiCreated = false;

        /// <summary>
        /// Runs after every player's FixedUpdate but returns at once unless the instance is the
        /// local player.
        /// </summary>
        public static void Postfix(PlayerControl __instance)
        {
            if (PlayerControl.LocalPlayer == null || __instance != PlayerControl.LocalPlayer) return;

            // Create singleton UI component on the main game's DontDestroyOnLoad once
            if (!uiCreated)
            {
                uiCreated = true;
                GameObject uiObj = new GameObject("QuickCustomizerUIObject");
                uiObj.AddComponent<CustomizerUIComponent>();
                // Keeps the component alive when scenes load.
                UnityEngine.Object.DontDestroyOnLoad(uiObj);
            }

            // Apply customizations & show welcome message whenever LocalPlayer spawns (e.g. joining new lobbies)
            if (PlayerControl.LocalPlayer != lastProcessedPlayer)
            {
                lastProcessedPlayer = PlayerControl.LocalPlayer;
                // Runs once per distinct local player object: the banner and chat retry restart,
                // then saved choices are reapplied.
                CustomizerUIComponent.ResetWelcomeBanner();
                CustomizerLogic.ApplySavedCustomization();
            }
        }
    }

    // Intercept Chat commands
    [HarmonyPatch(typeof(ChatController), nameof(ChatController.SendChat))]
    public static class ChatCommandPatch
    {
        /// <summary>
        /// Reads the chat input's text by reflection, trying a public text/Text property first and
        /// then a text/Text field of any visibility. If HandleChatCommand consumes the trimmed
        /// text, the input is cleared, the chat is hidden, and false skips the original SendChat.
        /// Otherwise, or on any exception, returning true lets the message send unchanged.
        /// </summary>
        public static bool Prefix(ChatController __instance)
        {
            try
            {
                if (__instance != null && __instance.freeChatField != null)
                {
                    string msg = string.Empty;
                    var field = __instance.freeChatField;
                    var type = field.GetType();

                    var textProp = type.GetProperty("text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance) ??
                                   type.GetProperty("Text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    if (textProp != null)
                    {
                        // "as string" yields null for a non-string value, and the IsNullOrEmpty
                        // check then treats that as no message.
                        msg = textProp.GetValue(field) as string;
                    }
                    else
                    {
                        var textField = type.GetField("text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) ??
                                        type.GetField("Text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        if (textField != null)
                        {
                            msg = textField.GetValue(field) as string;
                        }
                    }

                    if (!string.IsNullOrEmpty(msg))
                    {
                        // Only this trimmed copy is passed on; the input itself changes only when
                        // a command was handled.
                        msg = msg.Trim();
                        if (CustomizerLogic.HandleChatCommand(msg))
                        {
                            // Clear text
                            if (textProp != null)
                            {
                                textProp.SetValue(field, string.Empty);
                            }
                            else
                            {
                                // The field is looked up again because the textField from the read
                                // branch is scoped to that block.
                                var textField = type.GetField("text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) ??
                                                type.GetField("Text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                textField?.SetValue(field, string.Empty);
                            }
                            __instance.SetVisible(false);
                            // Returning false from a Harmony prefix skips SendChat, so a handled
                            // command is not sent as a chat message.
                            return false;
                        }
                    }
                }
            }
            catch { }
            return true;
        }
    }
}
