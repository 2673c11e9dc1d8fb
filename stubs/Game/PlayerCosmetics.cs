// Stand-in for the game's PlayerCosmetics (global namespace): a networked player's saved
// loadouts per team, the one equipped, and EquipLoadout putting it on the player's switcher.
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class PlayerCosmetics : Mirror.NetworkBehaviour
{
    [Flags] public enum LoadoutSlot { Club = 1, GolfBall = 2, Body = 4, SkinColor = 8 }

    public struct Loadout
    {
        public PlayerCosmeticsSwitcher.CosmeticKey club, golfBall, body;
        public int skinColorIndex;

        /// <summary>Equips only the slots in the mask on the switcher.</summary>
        public UniTask Apply(PlayerCosmeticsSwitcher switcher, Team team, LoadoutSlot slots)
        {
            if ((slots & LoadoutSlot.Club) != 0) switcher.SetCosmetic(PlayerCosmeticsMetadata.Category.Club, club);
            if ((slots & LoadoutSlot.GolfBall) != 0) switcher.SetCosmetic(PlayerCosmeticsMetadata.Category.Golfball, golfBall);
            if ((slots & LoadoutSlot.Body) != 0) switcher.SetCosmetic(PlayerCosmeticsMetadata.Category.Clothing, body);
            if ((slots & LoadoutSlot.SkinColor) != 0) switcher.SetSkinColorIndex(PlayerCosmeticsSwitcher.ValidateSkinColorForTeam(skinColorIndex, team));
            return UniTask.CompletedTask;
        }
    }

    /// <summary>The saved loadouts and the index equipped, per team.</summary>
    public readonly Dictionary<Team, Loadout[]> loadouts = new Dictionary<Team, Loadout[]>();
    public readonly Dictionary<Team, int> equippedIndex = new Dictionary<Team, int>();

    public int GetEquippedLoadoutIndex(Team team) => equippedIndex.TryGetValue(team, out var i) ? i : 0;

    PlayerCosmeticsSwitcher Switcher() =>
        GetComponent<PlayerCosmeticsSwitcher>() ?? GetComponentInChildren<PlayerCosmeticsSwitcher>(true) ?? GetComponentInParent<PlayerCosmeticsSwitcher>(true);

    /// <summary>Equips the team's loadout at the index on this player's switcher, every slot.</summary>
    public void EquipLoadout(Team team, int index)
    {
        equippedIndex[team] = index;
        var sw = Switcher();
        if (sw == null || !loadouts.TryGetValue(team, out var list) || index < 0 || index >= list.Length) return;
        list[index].Apply(sw, team, LoadoutSlot.Club | LoadoutSlot.GolfBall | LoadoutSlot.Body | LoadoutSlot.SkinColor).Forget();
    }
}
