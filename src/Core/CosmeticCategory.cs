/*
 * The plug-in's own enums: the category a manifest names (GameBridge maps it to a game slot),
 * and the slots and modes of random loadouts (stored by name in the Random save file).
 */
namespace SBGCosmetics.Core
{
    public enum CosmeticCategory
    {
        Head, Hat, Face, FaceLower, Hair,
        Clothing,
        /// <summary>The same slot as Clothing, under the name the model builder uses.</summary>
        Body = Clothing,
        Costume, Shoes, Club, Golfball,
        Eyes, Mouth, Brows, Cheeks,
    }

    /// <summary>An item slot that can be randomised.</summary>
    public enum RandomSlot { Club, Golfball, Costume, Skin }

    /// <summary>What a slot does each hole.</summary>
    public enum RandomMode { Off, Random, Favorites }
}
