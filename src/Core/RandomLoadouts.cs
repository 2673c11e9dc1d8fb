/*
 * Keeps per-slot favourites and per-loadout modes in a JSON file in the BepInEx config folder, and
 * uses them to roll cosmetics for the local player. Install hooks the hole and match-state events.
 * A new hole index, or entering Playing, starts a half-second coroutine that calls
 * RollLocalPlayer, which picks a usable, owned item for each slot not set to Off and passes them
 * all to one masked Apply. The picks stay in LastPicks, and a Harmony postfix on EquipLoadout
 * re-applies them a second later. _lastHole is reset at scene placement or match start, and it
 * both filters repeated hole events and gates the re-apply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Cysharp.Threading.Tasks;
using HarmonyLib;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;

namespace SBGCosmetics.Core;

/// <summary>
/// Random / Favorite cosmetic selector.
/// A “random” and a “favorite” mode (separate, mutually exclusive) for each item
/// slot of the active loadout: club, ball, costume, skin. When a match starts, or
/// when you change hole, the local player is dealt a fresh random loadout drawn
/// from the cosmetics you own.
///
/// <para>
/// The favorites and modes live in their own JSON file, and the roll is painted
/// through the loadout's own <c>Apply</c>.
/// </para>
///
/// <para>
/// Both are off by default, so none of this matters until you turn it on.
/// </para>
/// </summary>
public static class RandomLoadouts
{
    private static readonly Random Rng = new();

    // Cosmetics the menu has already built, grouped per slot.
    private static readonly Dictionary<RandomSlot, List<PlayerCosmeticsMetadata>> Known = new();

    /// <summary>
    /// int.MinValue means no hole has been rolled since the last scene placement or match start.
    /// OnHoleChanged compares against it, and ReapplyAfterEquip does nothing while it holds this
    /// value.
    /// </summary>
    private static int _lastHole = int.MinValue;

    // ---------------------------------------------------------------- persistence

    private sealed class SaveData
    {
        /// <summary>Slot name → cosmetic guids.</summary>
        public Dictionary<string, List<string>> Favorites = new();

        /// <summary>"team:index" → slot name → mode. The key covers both teams at
        /// once, so switching sides doesn't wipe what you had on the other one.</summary>
        public Dictionary<string, Dictionary<string, string>> Modes = new();
    }

    /// <summary>
    /// Data loads this on first access and keeps it for the life of the process, and Save writes
    /// this same instance back.
    /// </summary>
    private static SaveData? _data;

    private static string FilePath => Path.Combine(Paths.ConfigPath, "SBGCosmetics_Random.json");

    private static SaveData Data
    {
        get
        {
            if (_data != null) return _data;
            try
            {
                _data = File.Exists(FilePath)
                    ? JsonConvert.DeserializeObject<SaveData>(File.ReadAllText(FilePath))
                    : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't read {FilePath}: {e.Message}");
            }

            // A missing file, a JSON null, or a read or parse failure (which is only logged) all
            // end up as an empty SaveData. Dictionaries written as null in the file are replaced,
            // so callers never get a null Favorites or Modes.
            _data ??= new SaveData();
            _data.Favorites ??= new();
            _data.Modes ??= new();
            return _data;
        }
    }

    /// <summary>
    /// The whole file is rewritten on every change. Errors are logged, not thrown, so the change
    /// still holds in memory for this session.
    /// </summary>
    private static void Save()
    {
        try { File.WriteAllText(FilePath, JsonConvert.SerializeObject(Data, Formatting.Indented)); }
        catch (Exception e) { Plugin.Log.LogWarning($"Couldn't save {FilePath}: {e.Message}"); }
    }

    /// <summary>
    /// Returns the live stored list, so callers change it in place. The first call for a slot, or a
    /// null entry from the file, creates and stores an empty list under the enum name, e.g. "Club".
    /// </summary>
    private static List<string> FavList(RandomSlot slot)
    {
        if (!Data.Favorites.TryGetValue(slot.ToString(), out var l) || l == null)
            Data.Favorites[slot.ToString()] = l = new List<string>();
        return l;
    }

    /// <summary>
    /// Club, ball and costume keys are PersistentGuid values, while skin keys are the colour index
    /// as text.
    /// </summary>
    public static bool IsFavorite(RandomSlot slot, string? key) =>
        key != null && FavList(slot).Contains(key);

    /// <summary>Flip a star, returning whether it is now a favorite.</summary>
    public static bool ToggleFavorite(RandomSlot slot, string? key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        var favs = FavList(slot);
        // Remove returns true when the key was present, so the star is cleared and on is false;
        // otherwise the key is added. Toggling "abc" on an empty list adds it and returns true,
        // and toggling it again removes it and returns false.
        var on = !favs.Remove(key);
        if (on) favs.Add(key);
        Save();
        return on;
    }

    /// <summary>
    /// Built from the team's ToString, a colon and the loadout index, so each team and loadout pair
    /// has its own entry in Modes.
    /// </summary>
    public static string LoadoutKey(Team team, int loadout) => $"{team}:{loadout}";

    public static RandomMode GetMode(Team team, int loadout, RandomSlot slot)
    {
        // A missing key, a null inner map or a stored string that doesn't parse as a RandomMode
        // all read as Off.
        if (Data.Modes.TryGetValue(LoadoutKey(team, loadout), out var inner) && inner != null &&
            inner.TryGetValue(slot.ToString(), out var s) && Enum.TryParse<RandomMode>(s, out var m))
            return m;
        return RandomMode.Off;
    }

    public static void SetMode(Team team, int loadout, RandomSlot slot, RandomMode mode)
    {
        var key = LoadoutKey(team, loadout);
        if (!Data.Modes.TryGetValue(key, out var inner) || inner == null)
            Data.Modes[key] = inner = new Dictionary<string, string>();

        // Off is stored as the absence of an entry, so the file only lists slots that are on. The
        // inner map for the key is kept even when it becomes empty.
        if (mode == RandomMode.Off) inner.Remove(slot.ToString());
        else inner[slot.ToString()] = mode.ToString();
        Save();
    }

    // ------------------------------------------------------------- the candidates

    /// <summary>
    /// Called by the cosmetics menu patch every time it builds a slot, so the
    /// candidate list is whatever the menu's own filtering decided is real and
    /// unlocked, rather than something we'd have to re-implement.
    /// </summary>
    public static void RememberMenuItems(RandomSlot slot, IEnumerable<PlayerCosmeticsMetadata> items)
    {
        // Nulls and duplicates are dropped. An empty result keeps the slot's previous list rather
        // than clearing it.
        var list = items.Where(m => m != null).Distinct().ToList();
        if (list.Count > 0) Known[slot] = list;
    }

    /// <summary>
    /// What a slot can actually choose from. Costumes come from the registry
    /// rather than from whatever the menu last built.
    /// </summary>
    private static IEnumerable<PlayerCosmeticsMetadata?> Candidates(RandomSlot slot)
    {
        // Clubs, golf balls and skins come from the menu; if it hasn't built
        // this slot yet, ask it to.
        if (slot != RandomSlot.Costume && !Known.ContainsKey(slot))
            Patches.RandomMenu.TryRememberFromInstance();

        // Costumes skip Known and are read from the registry on every call.
        if (slot == RandomSlot.Costume)
        {
            return CosmeticRegistry.ById.Values
                .Where(c => c.IsCostume && c.Metadata != null)
                .Select(c => c.Metadata);
        }

        // If the menu still hasn't reported this slot, it has no candidates and PickCosmetic
        // returns null for it.
        return Known.TryGetValue(slot, out var l)
            ? l.Where(m => m != null)
            : Enumerable.Empty<PlayerCosmeticsMetadata?>();
    }

    /// <summary>
    /// No hidden cosmetics, nothing locked out for the team we're rolling for,
    /// and nothing we don't own yet.
    /// </summary>
    private static bool Usable(PlayerCosmeticsMetadata? m, Team team)
    {
        // Any exception from the game's checks counts as not usable, so one bad item drops out
        // instead of aborting the whole roll.
        try
        {
            if (m == null || m.IsHidden()) return false;
            if (!PlayerCosmeticsSwitcher.AllowedForTeam(team, m.allowedTeams, m.allowedInFreeForAll))
                return false;
            return CosmeticsUnlocksManager.OwnsCosmetic(m);
        }
        catch { return false; }
    }

    // ----------------------------------------------------------------- the roll

    /// <summary>
    /// Picks a cosmetic for a metadata slot. Favorites-only when asked, but it
    /// quietly falls back to everything rather than stripping the slot bare when
    /// you haven't favorited anything that you own.
    /// </summary>
    public static PlayerCosmeticsSwitcher.CosmeticKey? PickCosmetic(RandomSlot slot, Team team,
        bool favoritesOnly, string? avoidKey)
    {
        var usable = Candidates(slot).Where(m => Usable(m, team)).ToList();
        if (favoritesOnly)
        {
            // Favourites are matched by PersistentGuid. usable is only narrowed when at least one
            // owned, team-allowed favourite exists.
            var favs = usable.Where(m => IsFavorite(slot, m!.PersistentGuid)).ToList();
            if (favs.Count == 0) Plugin.Log.LogInfo($"Random Favorite {slot}: no favorites yet, picking from everything.");
            else usable = favs!;
        }

        if (usable.Count == 0) return null;
        // The equipped item is removed only when more than one choice remains, so a slot with a
        // single candidate rolls the same item again. With candidates A and B and A equipped, the
        // pick is always B.
        if (usable.Count > 1 && avoidKey != null) usable.RemoveAll(m => m!.PersistentGuid == avoidKey);

        var pick = usable[Rng.Next(usable.Count)]!;
        var variation = 0;
        try
        {
            // With zero or one variation, or when the lookup throws, the variation index stays 0;
            // otherwise Rng.Next(n) proposes one in 0..n-1.
            var n = pick.variations?.Length ?? 0;
            // Some variations are locked out for a team, hence the GetValidVariationIndex.
            if (n > 1) variation = PlayerCosmeticsSwitcher.GetValidVariationIndex(pick, Rng.Next(n), team);
        }
        catch { variation = 0; }

        // Clamping to 0..127 keeps the sbyte cast from wrapping.
        return new PlayerCosmeticsSwitcher.CosmeticKey
        {
            metadataKey = pick.PersistentGuid,
            variationIndex = (sbyte)Mathf.Clamp(variation, 0, 127),
        };
    }

    public static int PickSkin(Team team, bool favoritesOnly, int avoid)
    {
        // Skin indices run from 0 to n-1. n is the skinColors length of the first
        // PlayerCosmeticsSettings found, or 8 if none is found or the lookup throws.
        var n = 8;
        try
        {
            var pcs = Resources.FindObjectsOfTypeAll<PlayerCosmeticsSettings>().FirstOrDefault();
            if (pcs != null && pcs.skinColors != null) n = pcs.skinColors.Length;
        }
        catch { }

        // An index is valid when ValidateSkinColorForTeam returns it unchanged. If that check
        // throws, the index is kept.
        var valid = Enumerable.Range(0, n)
            .Where(i => { try { return PlayerCosmeticsSwitcher.ValidateSkinColorForTeam(i, team) == i; } catch { return true; } })
            .ToList();
        if (favoritesOnly)
        {
            // Skin favourites are matched as the index text, e.g. "3".
            var favs = valid.Where(i => IsFavorite(RandomSlot.Skin, i.ToString())).ToList();
            if (favs.Count > 0) valid = favs;
        }

        if (valid.Count == 0) return -1; // -1 = leave the skin alone
        // Remove does nothing when avoid isn't in the list, for example the -1 that SafeSkin
        // returns on error.
        if (valid.Count > 1) valid.Remove(avoid);
        return valid[Rng.Next(valid.Count)];
    }

    // -------------------------------------------------------------- rolling time

    public static void Install()
    {
        // _installed keeps repeated calls from subscribing the handlers twice.
        if (_installed) return;
        _installed = true;
        try
        {
            CourseManager.CurrentHoleGlobalIndexChanged += OnHoleChanged;
            CourseManager.MatchStateChanged += OnMatchStateChanged;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Random cosmetics: couldn't hook the match: {e.Message}"); }
    }

    private static bool _installed;

    private static void OnMatchStateChanged(MatchState previous, MatchState current)
    {
        if (current == MatchState.PlaceScene || current == MatchState.Starting)
        {
            // After this reset the first hole of the next match rolls even if its index equals the
            // last one, and re-applies are blocked until it does.
            _lastHole = int.MinValue;
        }
        else if (current == MatchState.Playing)
        {
            // Entering Playing rolls for the current hole. If the hole event has already rolled
            // it, the _lastHole check stops a second roll.
            OnHoleChanged();
        }
    }

    private static void OnHoleChanged()
    {
        int hole;
        try { hole = CourseManager.CurrentHoleGlobalIndex; }
        catch { return; }
        if (hole == _lastHole) return;
        _lastHole = hole;

        // Runs on the plugin's MonoBehaviour, so the delayed roll happens on Unity's main loop.
        Plugin.Instance.StartCoroutine(RollSoon());
    }

    private static IEnumerator RollSoon()
    {
        // Give the new hole a moment to settle before painting it.
        yield return new WaitForSeconds(0.5f);
        RollLocalPlayer("new hole");
    }

    /// <summary>
    /// Values are boxed CosmeticKey? for club, ball and costume, and boxed int for skin. Reapply
    /// unboxes each one by its slot key.
    /// </summary>
    private static readonly Dictionary<RandomSlot, object> LastPicks = new();

    /// <summary>
    /// Returns the first PlayerCosmetics in the scene flagged isLocalPlayer, or null if there is
    /// none.
    /// </summary>
    private static PlayerCosmetics? LocalPlayer() =>
        UnityEngine.Object.FindObjectsByType<PlayerCosmetics>(FindObjectsSortMode.None)
            .FirstOrDefault(p => p != null && p.isLocalPlayer);

    /// <summary>
    /// Searches the object itself first, then its children, then its parents.
    /// </summary>
    private static PlayerCosmeticsSwitcher? SwitcherOf(PlayerCosmetics pc) =>
        pc.GetComponent<PlayerCosmeticsSwitcher>() ??
        pc.GetComponentInChildren<PlayerCosmeticsSwitcher>() ??
        pc.GetComponentInParent<PlayerCosmeticsSwitcher>();

    /// <summary>
    /// Rolls a fresh loadout for the local player and paints it, through the
    /// game's own path. Only the slots that aren't set to OFF are applied.
    /// </summary>
    public static void RollLocalPlayer(string why)
    {
        try
        {
            var pc = LocalPlayer();
            var sw = pc != null ? SwitcherOf(pc) : null;
            if (sw == null) return;

            var team = sw.GetEffectiveTeam();
            // Modes are read for the loadout equipped for the effective team, so each team and
            // loadout pair rolls from its own settings.
            var loadout = pc!.GetEquippedLoadoutIndex(team);

            // Cleared before rolling so that a slot which is now Off is not re-applied from an
            // older pick.
            LastPicks.Clear();

            PlayerCosmetics.Loadout roll = default;
            // Gets one flag for each slot that actually got a pick, and is then passed to Apply
            // together with the roll.
            PlayerCosmetics.LoadoutSlot mask = 0;

            foreach (var r in (RandomSlot[])Enum.GetValues(typeof(RandomSlot)))
            {
                var mode = GetMode(team, loadout, r);
                if (mode == RandomMode.Off) continue;
                var fav = mode == RandomMode.Favorites;

                switch (r)
                {
                    case RandomSlot.Club:
                        roll.club = PickCosmetic(r, team, fav, Current(sw, r));
                        if (roll.club != null) { mask |= PlayerCosmetics.LoadoutSlot.Club; LastPicks[r] = roll.club; }
                        break;
                    case RandomSlot.Golfball:
                        // Current has no case for the ball, so avoidKey is null here and the
                        // equipped ball can come up again.
                        roll.golfBall = PickCosmetic(r, team, fav, Current(sw, r));
                        if (roll.golfBall != null) { mask |= PlayerCosmetics.LoadoutSlot.GolfBall; LastPicks[r] = roll.golfBall; }
                        break;
                    case RandomSlot.Costume:
                        roll.body = PickCosmetic(r, team, fav, Current(sw, r));
                        if (roll.body != null) { mask |= PlayerCosmetics.LoadoutSlot.Body; LastPicks[r] = roll.body; }
                        break;
                    case RandomSlot.Skin:
                        var skin = PickSkin(team, fav, SafeSkin(sw));
                        if (skin >= 0)
                        {
                            roll.skinColorIndex = skin;
                            mask |= PlayerCosmetics.LoadoutSlot.SkinColor;
                            LastPicks[r] = skin;
                        }
                        break;
                }
            }

            // Either every slot is Off or none had candidates. In that case nothing is applied,
            // and since LastPicks stays empty, ReapplyAfterEquip also does nothing.
            if (mask == 0) return;

            // Forget starts the asynchronous Apply without awaiting it, so the catch below only
            // covers the synchronous part.
            roll.Apply(sw, team, mask).Forget();
            Plugin.Log.LogInfo($"Random cosmetics ({why}): rolled {mask}.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Random cosmetics: {e.Message}");
        }
    }

    /// <summary>The value currently equipped in this slot, so we can roll a
    /// different one.</summary>
    private static string? Current(PlayerCosmeticsSwitcher sw, RandomSlot slot)
    {
        try
        {
            switch (slot)
            {
                case RandomSlot.Club: return sw.CurrentClubRuntimeKey?.metadataKey;
                case RandomSlot.Costume: return sw.CurrentBodyRuntimeKey?.metadataKey;
            }
        }
        catch { }
        return null;
    }

    private static int SafeSkin(PlayerCosmeticsSwitcher sw) { try { return sw.CurrentSkinColorIndex; } catch { return -1; } }

    /// <summary>
    /// Loading the new hole's cosmetics paints the avatar all over again, and it
    /// lands a beat or two after our roll, so put ours back once that's settled.
    /// </summary>
    public static void ReapplyAfterEquip(PlayerCosmetics pc)
    {
        // Acts only for the local player, only after a roll has produced picks, and only once a
        // hole has been rolled since the last reset.
        if (pc == null || !pc.isLocalPlayer || LastPicks.Count == 0 || _lastHole == int.MinValue) return;
        Plugin.Instance.StartCoroutine(Reapply(pc));
    }

    private static IEnumerator Reapply(PlayerCosmetics pc)
    {
        yield return new WaitForSeconds(1.0f);
        // The player object may have been destroyed during the wait, and Unity's null check then
        // ends the coroutine.
        if (pc == null) yield break;
        var sw = SwitcherOf(pc);
        if (sw == null) yield break;

        var team = sw.GetEffectiveTeam();
        var loadout = pc.GetEquippedLoadoutIndex(team);

        PlayerCosmetics.Loadout roll = default;
        PlayerCosmetics.LoadoutSlot mask = 0;
        foreach (var kv in LastPicks)
        {
            // Modes are read again for the current team and loadout, so a slot switched Off since
            // the roll, or one that is Off in a newly selected loadout, is skipped.
            if (GetMode(team, loadout, kv.Key) == RandomMode.Off) continue;
            switch (kv.Key)
            {
                case RandomSlot.Club: roll.club = (PlayerCosmeticsSwitcher.CosmeticKey?)kv.Value; mask |= PlayerCosmetics.LoadoutSlot.Club; break;
                case RandomSlot.Golfball: roll.golfBall = (PlayerCosmeticsSwitcher.CosmeticKey?)kv.Value; mask |= PlayerCosmetics.LoadoutSlot.GolfBall; break;
                case RandomSlot.Costume: roll.body = (PlayerCosmeticsSwitcher.CosmeticKey?)kv.Value; mask |= PlayerCosmetics.LoadoutSlot.Body; break;
                case RandomSlot.Skin: roll.skinColorIndex = (int)kv.Value!; mask |= PlayerCosmetics.LoadoutSlot.SkinColor; break;
            }
        }

        if (mask != 0) { try { roll.Apply(sw, team, mask).Forget(); } catch (Exception e) { Plugin.Log.LogDebug($"reapply: {e.Message}"); } }
    }
}

/// <summary>Re-applies our roll after the game repaints the avatar itself
/// (in particular when the next hole's cosmetics come in).</summary>
[HarmonyPatch(typeof(PlayerCosmetics), "EquipLoadout")]
internal static class RandomReapplyPatch
{
    /// <summary>
    /// Runs after every EquipLoadout call on any PlayerCosmetics, and ReapplyAfterEquip filters
    /// those calls down to the local player.
    /// </summary>
    private static void Postfix(PlayerCosmetics __instance) => RandomLoadouts.ReapplyAfterEquip(__instance);
}
