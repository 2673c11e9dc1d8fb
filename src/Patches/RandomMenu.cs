/*
 * Adds Random and Random Favorite choices to the game's customization menu for clubs, balls,
 * costume hats and skin colours, and puts a clickable favourite star on every eligible item.
 * Harmony patches drive it. A postfix on UpdateCosmeticsButtons rebuilds the grid tiles and stars,
 * and prefixes on the game's pick methods turn the mode off when the player picks by hand. The
 * cloned tiles, skin dots and highlight map are cached per menu instance in static fields. They
 * are dropped when a different menu shows up. The click handlers read the current team and loadout
 * from that cached menu, toggle the mode in RandomLoadouts, and preview a pick while Applying is
 * set so their own pick-handlers ignore it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SBGCosmetics.Core;

namespace SBGCosmetics.Patches
{
    // Random + Random Favorite tiles in the cosmetics grid and in the skin colour row, plus the
    // favourite star on every item that feeds the Random Favorite pools.
    internal static class RandomMenu
    {
        /// <summary>
        /// Reflection handles into the game's private menu state. A handle that is not found stays
        /// null. Only CategoriesField, GetSetCallback, SetSkinColorIndex and UpdateButtons are
        /// null-checked before use.
        /// </summary>
        static readonly Type MenuType = typeof(PlayerCustomizationMenu);
        static readonly Type RefType = AccessTools.Inner(MenuType, "MetadataReference");
        static readonly FieldInfo RefMetadata = AccessTools.Field(RefType, "metadata");       // PlayerCosmeticsMetadata (has PersistentGuid)
        static readonly FieldInfo RefKey = AccessTools.Field(RefType, "metadataKey");         // the guid string (also a valid key)
        static readonly FieldInfo CategoriesField = AccessTools.Field(MenuType, "categories");
        static readonly FieldInfo CurrentCategoryField = AccessTools.Field(MenuType, "currentCategory");
        static readonly FieldInfo SelectedLoadoutField = AccessTools.Field(MenuType, "selectedLoadout");
        static readonly FieldInfo CurrentTeamField = AccessTools.Field(MenuType, "currentTeam");
        static readonly MethodInfo GetSetCallback = AccessTools.Method(MenuType, "GetSetCosmeticCallback");
        static readonly MethodInfo SetSkinColorIndex = AccessTools.Method(MenuType, "SetSkinColorIndex");
        static readonly MethodInfo UpdateButtons = AccessTools.Method(MenuType, "UpdateCosmeticsButtons");

        /// <summary>
        /// The menu instance that the cached tiles, dots and highlight map belong to. The tile and
        /// dot click handlers read team, loadout and category from it.
        /// </summary>
        static PlayerCustomizationMenu _menu;
        static GameObject _tileRandom, _tileFav, _dotRandom, _dotFav;
        /// <summary>
        /// Set only around the preview calls in OnRandomTile and OnRandomSkin, and reset in a
        /// finally block so an exception cannot leave it stuck on.
        /// </summary>
        internal static bool Applying; // true while WE are setting the menu's cosmetic (so its change-handler doesn't drop the mode)

        /// <summary>
        /// Gold fill marks a favourite and white fill marks a non-favourite. Both colours also
        /// serve as the fixed star colour on the Random Favorite tile and dot.
        /// </summary>
        static readonly Color FavOn = new Color(1f, 0.82f, 0.2f, 1f);
        static readonly Color FavOff = new Color(1f, 1f, 1f, 1f);
        /// <summary>
        /// Maps each cloned tile to its highlight object. The lookup is needed because MakeTile
        /// destroys the button component that held the highlight reference.
        /// </summary>
        static readonly Dictionary<GameObject, GameObject> TileHighlights = new Dictionary<GameObject, GameObject>();
        static readonly Color StarOutline = new Color(0.36f, 0.22f, 0.12f, 1f);

        /// <summary>The slot the current menu category randomizes, or null when this menu state shouldn't randomize.</summary>
        internal static RandomSlot? CurrentSlot(PlayerCustomizationMenu menu)
        {
            // Only clubs, balls and the costume page (Clothing in costume mode) randomize. Every other category
            // returns null, which hides the tiles and stars.
            var cat = (PlayerCosmeticsMetadata.Category)CurrentCategoryField.GetValue(menu);
            if (cat == PlayerCosmeticsMetadata.Category.Putters) return RandomSlot.Club;
            if (cat == PlayerCosmeticsMetadata.Category.GolfBalls) return RandomSlot.Golfball;
            if (cat == PlayerCosmeticsMetadata.Category.Clothing && CostumeTab.CostumeMode && CostumeTab.Tab != null) return RandomSlot.Costume;
            return null;
        }

        static Team MenuTeam(PlayerCustomizationMenu m) => (Team)CurrentTeamField.GetValue(m);
        static int MenuLoadout(PlayerCustomizationMenu m) => (int)SelectedLoadoutField.GetValue(m);

        // The menu's own list of MetadataReference entries for a category, in grid order.
        static IList CategoryList(PlayerCustomizationMenu menu, PlayerCosmeticsMetadata.Category cat)
        {
            // Walks categories, then its internalDictionary field, read from the runtime type. A
            // missing field, a missing dictionary or an absent category gives null instead of
            // throwing.
            var categories = CategoriesField?.GetValue(menu);
            var inner = categories == null ? null : AccessTools.Field(categories.GetType(), "internalDictionary")?.GetValue(categories) as IDictionary;
            return inner != null && inner.Contains(cat) ? inner[cat] as IList : null;
        }

        /// <summary>Remember the club/ball pools from the open menu, if there is one.</summary>
        internal static void TryRememberFromInstance()
        {
            // Exceptions are only logged at debug level, so a failed read leaves the pools as they
            // were.
            try { if (PlayerCustomizationMenu.HasInstance) RememberPools(PlayerCustomizationMenu.Instance); }
            catch (Exception e) { Plugin.Log.LogDebug("random pools: " + e.Message); }
        }

        static void RememberPools(PlayerCustomizationMenu menu)
        {
            // Pairs each grid category with the slot it feeds. A reference whose metadata isn't a
            // PlayerCosmeticsMetadata is passed on as null.
            foreach (var (c, slot) in new[] { (PlayerCosmeticsMetadata.Category.Putters, RandomSlot.Club), (PlayerCosmeticsMetadata.Category.GolfBalls, RandomSlot.Golfball) })
            {
                var list = CategoryList(menu, c);
                if (list != null) RandomLoadouts.RememberMenuItems(slot, list.Cast<object>().Select(r => RefMetadata.GetValue(r) as PlayerCosmeticsMetadata));
            }
        }

        static Image MakeStar(Transform parent, string name, float size, Vector2 corner, Vector2 offset, bool clickable)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            // Anchor and pivot both sit at the given corner, so the offset is measured from that
            // corner. For example, corner (1,1) with offset (-6,-6) sits 6 units inside the
            // top-right corner.
            var rt = (RectTransform)go.transform; rt.anchorMin = rt.anchorMax = rt.pivot = corner;
            rt.sizeDelta = new Vector2(size, size); rt.anchoredPosition = offset;
            var img = go.GetComponent<Image>(); img.color = new Color(0, 0, 0, 0); img.raycastTarget = clickable;
            // A Button is added only to clickable stars. The decorative stars on the Random
            // Favorite tile and dot also have raycasts off, so clicks go to the tile underneath.
            if (clickable) go.AddComponent<Button>().transition = Selectable.Transition.None; // no grey wash on press/hover
            // Outline layer underneath; the Fill layer above it carries the on/off colour.
            Image Layer(string n, float inset, Color c)
            {
                var layer = new GameObject(n, typeof(RectTransform), typeof(Image));
                layer.transform.SetParent(go.transform, false);
                var lrt = (RectTransform)layer.transform;
                lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
                lrt.offsetMin = new Vector2(inset, inset); lrt.offsetMax = new Vector2(-inset, -inset);
                var li = layer.GetComponent<Image>();
                li.sprite = GeneratedIcons.Star; li.preserveAspect = true; li.raycastTarget = false; li.color = c;
                return li;
            }
            Layer("Outline", 0f, StarOutline);
            // Fill is created after Outline, so it draws on top, and its inset of 12% of the size
            // leaves a brown rim. For a 34-unit star, the inset is 4.08 units on each side.
            var fill = Layer("Fill", size * 0.12f, Color.white);
            // Moves the star after the parent's other children so it renders above them.
            go.transform.SetAsLastSibling();
            // Returns the Fill layer because callers colour it.
            return fill;
        }

        static GameObject MakeTile(PlayerCustomizationMenu menu, RandomMode mode)
        {
            // Clone a real item tile so it has the same art and size; the dice symbol takes the
            // icon slot, and the favourite tile gets a gold star in its top-right corner.
            var go = UnityEngine.Object.Instantiate(menu.buttonTemplate.gameObject, menu.cosmeticsGrid.transform);
            go.name = mode == RandomMode.Favorites ? "SBG Random Favorite" : "SBG Random";
            go.SetActive(true);
            var button = go.GetComponent<PlayerCustomizationCosmeticButton>();
            if (button.price != null) button.price.gameObject.SetActive(false);
            if (button.buy != null) button.buy.gameObject.SetActive(false);
            if (button.fallbackText != null) button.fallbackText.gameObject.SetActive(false);
            if (button.unlockedHighlight != null) button.unlockedHighlight.SetActive(false);
            if (button.icon != null)
            {
                button.icon.sprite = GeneratedIcons.Dice; button.icon.color = StarOutline; button.icon.preserveAspect = true;
                button.icon.gameObject.SetActive(true);
            }
            if (button.select != null)
            {
                if (button.select.image != null && menu.defaultButtonBackground != null)
                    button.select.image.sprite = menu.defaultButtonBackground; // undo selection-state sprite swaps
                button.select.transition = Selectable.Transition.None; // flat: selection shows via the highlight
                // A fresh event discards every listener the clone copied from the template, so a
                // click only toggles the random mode.
                button.select.onClick = new Button.ButtonClickedEvent();
                button.select.onClick.AddListener(() => OnRandomTile(mode));
                // Explain the tile via the game's own tooltip.
                try
                {
                    var tipRt = button.select.image != null ? button.select.image.rectTransform : (RectTransform)button.select.transform;
                    menu.tooltip?.RegisterTooltip(tipRt,
                        mode == RandomMode.Favorites ? "Random Favorite" : "Random",
                        mode == RandomMode.Favorites ? "A random favorite (★) every hole" : "Something random every hole");
                }
                catch {}
            }
            if (mode == RandomMode.Favorites)
            {
                var parent = button.select != null ? button.select.transform : go.transform;
                // A 40-unit gold star sits 6 units inside the top-right corner.
                MakeStar(parent, "SBG Random Star", 40f, new Vector2(1f, 1f), new Vector2(-6f, -6f), false).color = FavOn;
            }
            // The highlight is stored before the button component is destroyed, because Highlight
            // needs it after that.
            TileHighlights[go] = button.highlight;
            if (button.highlight != null) button.highlight.SetActive(false); // we drive it ourselves
            UnityEngine.Object.Destroy(button); // nothing else should react to its old stock bindings
            return go;
        }

        static void Highlight(GameObject tile, bool on)
        {
            if (tile == null) return;
            GameObject h;
            // A tile missing from the map or a destroyed highlight is skipped quietly.
            if (TileHighlights.TryGetValue(tile, out h) && h != null) h.SetActive(on);
        }

        internal static void AfterUpdateButtons(PlayerCustomizationMenu menu)
        {
            if (menu == null) return;
            // A new menu instance makes the cached tiles and dots stale, so they are dropped and
            // rebuilt below.
            if (!ReferenceEquals(_menu, menu)) { _menu = menu; _tileRandom = _tileFav = _dotRandom = _dotFav = null; TileHighlights.Clear(); }
            // Refreshes the club and ball pools on every grid rebuild, whatever category is open.
            RememberPools(menu);
            var slot = CurrentSlot(menu);
            var buttons = menu.cosmeticsButtons;
            if (slot == null)
            {
                if (_tileRandom != null) _tileRandom.SetActive(false);
                if (_tileFav != null) _tileFav.SetActive(false);
                // Outside a randomizable category, every item star is hidden but kept for reuse.
                foreach (var b in buttons) SetStarVisible(b, false);
                return;
            }
            // Tiles are created once per menu and then reused and re-shown.
            if (_tileRandom == null) _tileRandom = MakeTile(menu, RandomMode.Random);
            if (_tileFav == null) _tileFav = MakeTile(menu, RandomMode.Favorites);
            _tileRandom.SetActive(true);
            _tileFav.SetActive(true);
            if (buttons.Count > 0 && buttons[0] != null)
            {
                // Place the tiles right after the first grid button.
                int baseIndex = buttons[0].transform.GetSiblingIndex();
                _tileRandom.transform.SetSiblingIndex(baseIndex + 1);
                _tileFav.transform.SetSiblingIndex(baseIndex + 2);
            }
            RefreshTiles(menu);
            // A favourite star on every item button - click it to toggle.
            var cat = (PlayerCosmeticsMetadata.Category)CurrentCategoryField.GetValue(menu);
            var cats = CategoryList(menu, cat); // the original List<MetadataReference> in grid order
            for (int i = 0; i < buttons.Count; i++)
            {
                var b = buttons[i];
                if (b == null) continue;
                // never the first button, nor one without a list entry, nor one the grid hides
                if (i == 0 || cats == null || i - 1 >= cats.Count || !b.gameObject.activeSelf) { SetStarVisible(b, false); continue; }
                var mr = cats[i - 1];
                var meta = RefMetadata.GetValue(mr) as PlayerCosmeticsMetadata;
                // The persistent guid is preferred, with the reference's metadataKey string as the
                // fallback. A null or empty key hides the star in BindStar.
                string key = meta != null ? meta.PersistentGuid : RefKey.GetValue(mr) as string;
                // In the costume list only costumes get a star.
                CustomCosmetic cos;
                // An item that is not a registered costume gets no star, and neither does one
                // whose metadata is null.
                if (slot == RandomSlot.Costume && (!CosmeticRegistry.TryGetByMetadata(meta, out cos) || !cos.IsCostume)) { SetStarVisible(b, false); continue; }
                BindStar(b.transform, slot.Value, key, 34f, 5f);
            }
        }

        static void SetStarVisible(PlayerCustomizationCosmeticButton b, bool on)
        {
            if (b == null) return;
            // Stars are found by their child name, so the name must match the one used in
            // BindStar.
            var star = b.transform.Find("SBG Favorite Star");
            if (star != null) star.gameObject.SetActive(on);
        }

        static void BindStar(Transform parent, RandomSlot slot, string key, float size = 34f, float inset = 5f)
        {
            var existing = parent.Find("SBG Favorite Star");
            // Reuses the star from an earlier rebuild or creates one. If an existing star has lost
            // its Fill child, nothing is bound.
            Image img = existing != null ? existing.Find("Fill")?.GetComponent<Image>() : MakeStar(parent, "SBG Favorite Star", size, new Vector2(1f, 1f), new Vector2(-inset, -inset), true);
            if (img == null) return;
            var go = img.transform.parent;
            // Also re-shows a star that SetStarVisible hid earlier.
            go.gameObject.SetActive(!string.IsNullOrEmpty(key)); // only when there's something to pick
            go.SetAsLastSibling();                               // drawn above the button's other children
            // Recolours the star from stored state on every rebuild, because the same star object
            // may now show a different item.
            img.color = RandomLoadouts.IsFavorite(slot, key) ? FavOn : FavOff;
            var btn = go.GetComponent<Button>();
            // BindStar runs on every grid rebuild, so old listeners are removed first. Otherwise
            // clicks would stack toggles and could act on a stale key.
            btn.onClick.RemoveAllListeners();
            // ToggleFavorite's return value is used directly as the new colour state.
            btn.onClick.AddListener(() => img.color = RandomLoadouts.ToggleFavorite(slot, key) ? FavOn : FavOff);
        }

        /// <summary>Refresh the tile highlights and skin dot sizes to the current team's and loadout's modes.</summary>
        internal static void RefreshTiles(PlayerCustomizationMenu menu)
        {
            if (menu == null) return;
            var slot = CurrentSlot(menu);
            var team = MenuTeam(menu);
            int loadout = MenuLoadout(menu);
            // Outside a randomizable category, the mode counts as Off, so both tile highlights go
            // dark.
            var mode = slot == null ? RandomMode.Off : RandomLoadouts.GetMode(team, loadout, slot.Value);
            Highlight(_tileRandom, mode == RandomMode.Random);
            Highlight(_tileFav, mode == RandomMode.Favorites);
            // the skin dot row shows the current skin mode too
            var skinMode = RandomLoadouts.GetMode(team, loadout, RandomSlot.Skin);
            // The active skin dot is shown 25% larger instead of highlighted.
            if (_dotRandom != null) _dotRandom.transform.localScale = Vector3.one * (skinMode == RandomMode.Random ? 1.25f : 1f);
            if (_dotFav != null) _dotFav.transform.localScale = Vector3.one * (skinMode == RandomMode.Favorites ? 1.25f : 1f);
        }

        static void Deselect()
        {
            // Clears UI focus after a click. Any error from the event system is ignored.
            try { EventSystem.current?.SetSelectedGameObject(null); } catch {}
        }

        static void OnRandomTile(RandomMode mode)
        {
            Deselect();
            var menu = _menu;
            if (menu == null) return;
            var slot = CurrentSlot(menu);
            if (slot == null) return;
            var team = MenuTeam(menu);
            int loadout = MenuLoadout(menu);
            // Clicking the active tile turns random off, and clicking the other tile switches
            // mode. For example, Random plus a Favorite click gives Favorites, and Favorites plus
            // a Favorite click gives Off.
            var next = RandomLoadouts.GetMode(team, loadout, slot.Value) == mode ? RandomMode.Off : mode;
            RandomLoadouts.SetMode(team, loadout, slot.Value, next);
            // Preview a pick straight away.
            if (next != RandomMode.Off)
            {
                // Previews one pick straight away. The cosmetic setter comes from the game's
                // GetSetCosmeticCallback for the open category, and a null pick or a missing
                // callback skips the preview.
                var pick = RandomLoadouts.PickCosmetic(slot.Value, team, next == RandomMode.Favorites, null);
                var category = (PlayerCosmeticsMetadata.Category)CurrentCategoryField.GetValue(menu);
                if (pick != null && GetSetCallback?.Invoke(menu, new object[] { category }) is Action<PlayerCosmeticsSwitcher.CosmeticKey, bool> setter)
                {
                    // Applying stays set during the setter call, so that OnPlayerPickedTile
                    // returns early and the mode just set is not turned off.
                    Applying = true;
                    try { setter(pick, true); } catch (Exception e) { Plugin.Log.LogDebug("random preview: " + e.Message); } finally { Applying = false; }
                }
                // Repaint the grid's own tiles so the equipped one shows up.
                try { UpdateButtons?.Invoke(menu, null); } catch {}
            }
            RefreshTiles(menu);
        }

        /// <summary>Picking a specific item turns that category's Random / Random Favorite mode off
        /// (unless we're the ones applying the preview).</summary>
        internal static void OnPlayerPickedTile(PlayerCustomizationMenu menu)
        {
            // Runs before the game handles a grid press. It returns early for this file's own
            // previews.
            if (Applying || menu == null) return;
            var slot = CurrentSlot(menu);
            if (slot == null) return;
            var team = MenuTeam(menu);
            int loadout = MenuLoadout(menu);
            // Writes only when a mode is actually on, so plain picks in normal mode change
            // nothing.
            if (RandomLoadouts.GetMode(team, loadout, slot.Value) != RandomMode.Off)
            {
                RandomLoadouts.SetMode(team, loadout, slot.Value, RandomMode.Off);
                RefreshTiles(menu);
            }
        }

        // ---------------------------------------------------------------- Skin-color row

        /// <summary>The skin colour row: a favourite star on every colour button, plus Random and
        /// Random Favorite dots placed at the end of the row.</summary>
        internal static void AfterSkinDots(PlayerCustomizationMenu menu)
        {
            if (menu == null || menu.skinColorButtons == null || menu.skinColorButtons.Count == 0) return;
            // Resets the cached objects the same way as AfterUpdateButtons, so either entry point
            // can come first for a new menu.
            if (!ReferenceEquals(_menu, menu)) { _menu = menu; _tileRandom = _tileFav = _dotRandom = _dotFav = null; TileHighlights.Clear(); }
            // Every colour button gets the same favourite star the item tiles use, keyed by its index.
            var anyDot = menu.skinColorButtons.FirstOrDefault(b => b != null);
            if (anyDot == null) return;
            var row = anyDot.transform.parent;
            for (int i = 0; i < menu.skinColorButtons.Count; i++)
                if (menu.skinColorButtons[i] != null)
                    BindStar(menu.skinColorButtons[i].transform, RandomSlot.Skin, i.ToString(), 20f, -5f);
            if (_dotRandom == null) _dotRandom = MakeDot(menu, row, RandomMode.Random);
            if (_dotFav == null) _dotFav = MakeDot(menu, row, RandomMode.Favorites);
            // The dots follow the row: if every colour button is hidden, so are they.
            bool visible = menu.skinColorButtons.Any(b => b != null && b.gameObject.activeSelf);
            _dotRandom.SetActive(visible); _dotFav.SetActive(visible);
            // keep them last in the row
            _dotRandom.transform.SetAsLastSibling(); _dotFav.transform.SetAsLastSibling();
            RefreshTiles(menu);
        }

        static GameObject MakeDot(PlayerCustomizationMenu menu, Transform row, RandomMode mode)
        {
            // Clone a colour cell so the dot has the row's size and click zone.
            var srcTile = menu.skinColorTemplate != null ? menu.skinColorTemplate : menu.skinColorButtons.First(b => b != null).gameObject;
            var go = UnityEngine.Object.Instantiate(srcTile, row);
            go.name = mode == RandomMode.Favorites ? "SBG Random Favorite Skin" : "SBG Random Skin";
            go.SetActive(true);
            // drop any favourite star the cloned cell carried
            foreach (var t in go.GetComponentsInChildren<Transform>(true).Where(t => t.name == "SBG Favorite Star").ToList()) UnityEngine.Object.Destroy(t.gameObject);
            var button = go.GetComponent<Button>() ?? go.GetComponentInChildren<Button>(true);
            if (button != null)
            {
                // Replacing the event drops the cloned colour-select listener, so the dot only
                // toggles the skin mode.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => OnRandomSkin(mode));
                if (button.image != null) button.image.color = Color.white;
            }
            // The dice symbol as its own child image on top of the white dot.
            var dice = new GameObject("SBG Dice", typeof(RectTransform), typeof(Image));
            dice.transform.SetParent(go.transform, false);
            var drt = (RectTransform)dice.transform;
            // The dice covers the middle 64% of the cell, between the 18% and 82% anchors.
            drt.anchorMin = new Vector2(0.18f, 0.18f); drt.anchorMax = new Vector2(0.82f, 0.82f);
            drt.offsetMin = drt.offsetMax = Vector2.zero;
            var di = dice.GetComponent<Image>();
            di.sprite = GeneratedIcons.Dice; di.color = new Color(0.25f, 0.25f, 0.3f, 1f); di.preserveAspect = true; di.raycastTarget = false;
            // A 22-unit gold star sits 5 units past the top-right corner.
            if (mode == RandomMode.Favorites) MakeStar(go.transform, "SBG Random Star", 22f, new Vector2(1f, 1f), new Vector2(5f, 5f), false).color = FavOn;
            try { menu.tooltip?.RegisterTooltip((RectTransform)go.transform,
                mode == RandomMode.Favorites ? "Random Favorite" : "Random",
                mode == RandomMode.Favorites ? "A random favorite (★) skin colour every hole" : "A random skin colour every hole"); } catch {}
            return go;
        }

        static void OnRandomSkin(RandomMode mode)
        {
            Deselect();
            var menu = _menu;
            if (menu == null) return;
            var team = MenuTeam(menu);
            int loadout = MenuLoadout(menu);
            // Toggles the same way as OnRandomTile: clicking the active mode turns it off.
            var next = RandomLoadouts.GetMode(team, loadout, RandomSlot.Skin) == mode ? RandomMode.Off : mode;
            RandomLoadouts.SetMode(team, loadout, RandomSlot.Skin, next);
            if (next != RandomMode.Off)
            {
                // A negative index means no colour was available, so no preview is shown.
                int idx = RandomLoadouts.PickSkin(team, next == RandomMode.Favorites, -1);
                if (idx >= 0 && SetSkinColorIndex != null)
                {
                    // Applying keeps OnPlayerPickedSkin from turning the new mode off during the
                    // game's skin setter call.
                    Applying = true;
                    try { SetSkinColorIndex.Invoke(menu, new object[] { idx, true, false }); }
                    catch (Exception e) { Plugin.Log.LogDebug("random skin preview: " + e.Message); } finally { Applying = false; }
                }
            }
            RefreshTiles(menu);
        }

        internal static void OnPlayerPickedSkin(PlayerCustomizationMenu menu, bool isPlayerSelection)
        {
            // Only selections the game flags as made by the player turn the mode off, and this
            // file's own previews are ignored.
            if (Applying || !isPlayerSelection || menu == null) return;
            var team = MenuTeam(menu);
            int loadout = MenuLoadout(menu);
            if (RandomLoadouts.GetMode(team, loadout, RandomSlot.Skin) != RandomMode.Off)
            {
                RandomLoadouts.SetMode(team, loadout, RandomSlot.Skin, RandomMode.Off);
                RefreshTiles(menu);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerCustomizationMenu), "UpdateCosmeticsButtons")]
    static class RandomMenuButtonsPatch
    {
        static void Postfix(PlayerCustomizationMenu __instance)
        {
            // Errors are logged but not rethrown, so the stock menu still finishes updating.
            try { RandomMenu.AfterUpdateButtons(__instance); } catch (Exception e) { Plugin.Log.LogError("Random tiles: " + e); }
        }
    }
    [HarmonyPatch(typeof(PlayerCustomizationMenu), "OnCosmeticButtonPressed")]
    static class RandomMenuPickPatch
    {
        /// <summary>
        /// Runs before the game applies the press, so the mode is off before the new item is
        /// equipped. Errors are swallowed so the press itself still goes through.
        /// </summary>
        static void Prefix(PlayerCustomizationMenu __instance) { try { RandomMenu.OnPlayerPickedTile(__instance); } catch {} }
    }
    [HarmonyPatch(typeof(PlayerCustomizationMenu), "SetSkinColorIndex")]
    static class RandomMenuSkinPickPatch
    {
        /// <summary>
        /// Harmony binds isPlayerSelection by parameter name from the patched method's arguments.
        /// </summary>
        static void Prefix(PlayerCustomizationMenu __instance, bool isPlayerSelection)
        { try { RandomMenu.OnPlayerPickedSkin(__instance, isPlayerSelection); } catch {} }
    }
}
