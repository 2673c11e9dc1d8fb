/*
 * Hooks the player customization menu with Harmony patches that hand off to CostumeTab when the
 * menu initializes, is destroyed, changes category or rebuilds its cosmetic buttons, and that
 * replace the hover text of registered custom cosmetics. Most hooks catch and log exceptions so a
 * failure in mod code does not break the game's own method. SkinSwatchFilter runs every frame on
 * the menu, hiding skin color buttons the previewed costume does not allow, recoloring their
 * swatches, and scaling and shifting both color charts to fit the widest scroll view. It records
 * every scale, position, color and hidden button it changes, and restores them all when disabled.
 * TabVisibilityMirror makes one object's active state follow another's.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using SBGCosmetics.API;
using SBGCosmetics.Core;
using SBGCosmetics.Costume;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace SBGCosmetics.Patches
{
    /// Mirrors this object's active state onto Target.
    public class TabVisibilityMirror : MonoBehaviour
    {
        /// <summary>
        /// When null, enabling or disabling this object has no effect on anything else.
        /// </summary>
        public GameObject Target;

        /// <summary>
        /// Reacts only to active-state changes of this object, so Target is not synced at the
        /// moment it is assigned.
        /// </summary>
        private void OnEnable()
        {
            if (Target != null) Target.SetActive(true);
        }

        private void OnDisable()
        {
            if (Target != null) Target.SetActive(false);
        }
    }

    [HarmonyPatch(typeof(PlayerCustomizationMenu), "Initialize")]
    internal static class MenuInitializePatch
    {
        /// <summary>
        /// Runs after the game's Initialize, so the menu's own objects already exist when the tab
        /// is built.
        /// </summary>
        private static void Postfix(PlayerCustomizationMenu __instance)
        {
            try { CostumeTab.Create(__instance); }
            catch (System.Exception e) { Plugin.Log.LogError($"Costume tab: {e}"); }
        }
    }

    [HarmonyPatch(typeof(PlayerCustomizationMenu), "OnDestroy")]
    internal static class MenuDestroyPatch
    {
        private static void Postfix() => CostumeTab.Reset();
    }

    [HarmonyPatch(typeof(PlayerCustomizationMenu), "SetCategory", new System.Type[] { typeof(int), typeof(bool) })]
    internal static class MenuSetCategoryPatch
    {
        // Runs before the game switches category; the prefix's force and the postfix's category
        // arguments are bound by name to the original method's parameters.
        private static void Prefix(ref bool force) => CostumeTab.BeforeSetCategory(ref force);

        private static void Postfix(PlayerCustomizationMenu __instance, int category)
        {
            try { CostumeTab.AfterSetCategory(__instance, category); }
            catch (System.Exception e) { Plugin.Log.LogError($"Costume tab select: {e}"); }
        }
    }

    /// Tag-filters clothing buttons right before the game rebuilds them.
    [HarmonyPatch(typeof(PlayerCustomizationMenu), "UpdateCosmeticsButtons")]
    internal static class MenuUpdateButtonsPatch
    {
        /// <summary>
        /// A prefix, so the filtering takes effect before the game rebuilds the buttons.
        /// </summary>
        private static void Prefix(PlayerCustomizationMenu __instance)
        {
            try { CostumeTab.FilterClothing(__instance); }
            catch (System.Exception e) { Plugin.Log.LogError($"Costume filter: {e}"); }
        }
    }

    /// Hover info for our cosmetic buttons. Runs after the game registers its own
    /// tooltip, then swaps in our own locale-aware text.
    [HarmonyPatch]
    internal static class MenuTooltipPatch
    {
        /// <summary>
        /// When no matching method exists, returning false makes Harmony skip this patch instead of
        /// failing.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;

        /// <summary>
        /// Takes the first declared menu method whose name contains "g__RegisterTooltip" and whose
        /// first two parameters are a cosmetic button and its metadata.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.GetDeclaredMethods(typeof(PlayerCustomizationMenu))
                .FirstOrDefault(m => m.Name.Contains("g__RegisterTooltip")
                                     && m.GetParameters().Length >= 2
                                     && m.GetParameters()[0].ParameterType == typeof(PlayerCustomizationCosmeticButton)
                                     && m.GetParameters()[1].ParameterType == typeof(PlayerCosmeticsMetadata));

        /// <summary>
        /// The button and metadata parameters must match the target method's parameter names for
        /// Harmony to bind them.
        /// </summary>
        private static void Postfix(PlayerCustomizationMenu __instance,
            PlayerCustomizationCosmeticButton button, PlayerCosmeticsMetadata metadata)
        {
            // Any early return here leaves the game's own tooltip in place.
            if (!Plugin.CfgTooltips.Value || button == null || button.select == null || __instance.tooltip == null) return;
            // Cosmetics not found in the registry keep the game's tooltip.
            if (!CosmeticRegistry.TryGetByMetadata(metadata, out CustomCosmetic cosmetic)) return;
            try
            {
                string locale = LocaleHelper.CurrentLocaleCode();
                string name = cosmetic.LocalizedName(locale), desc = cosmetic.LocalizedDescription(locale);
                // Placeholders are replaced literally, and a written backslash-n becomes a
                // newline; for example "{description}\n by {author}" with an empty description and
                // author "X" becomes "\n by X", trimmed to "by X".
                string text = Plugin.CfgTooltipFormat.Value
                    .Replace("{description}", desc ?? "")
                    .Replace("{author}", cosmetic.Manifest.Author ?? "")
                    .Replace("{version}", cosmetic.Manifest.Version ?? "")
                    .Replace("{category}", cosmetic.Category.ToString())
                    .Replace("\\n", "\n").Trim();
                // Uses the select's image rect when there is one, otherwise the select's own
                // transform.
                var rect = button.select.image != null ? button.select.image.rectTransform : (RectTransform)button.select.transform;
                // Removes the tooltip already registered on this rect before registering ours on
                // the same rect.
                __instance.tooltip.DeregisterTooltip(rect);
                __instance.tooltip.RegisterTooltip(rect, name, text);
            }
            catch (System.Exception e) { Plugin.Log.LogDebug($"tooltip: {e.Message}"); }
        }
    }

    /// Hides recolor buttons that do nothing for the selected skin, and fits the
    /// color charts inside the panel, shifting them back toward its center when cut off.
    public class SkinSwatchFilter : MonoBehaviour
    {
        public PlayerCustomizationMenu Menu;

        /// <summary>
        /// Only buttons deactivated here are reactivated later, so buttons the game hid itself stay
        /// hidden.
        /// </summary>
        private readonly HashSet<GameObject> _hiddenByUs = new HashSet<GameObject>();
        /// <summary>
        /// The game's original swatch color, saved on the first override and restored when the
        /// costume gives no color or on disable.
        /// </summary>
        private readonly Dictionary<Image, Color> _gameColors = new Dictionary<Image, Color>();
        /// <summary>
        /// Scale each chart row had when first seen; fitting always scales from this base, so
        /// repeated frames do not compound the shrink.
        /// </summary>
        private readonly Dictionary<RectTransform, Vector3> _rowScales = new Dictionary<RectTransform, Vector3>();
        /// <summary>
        /// Position recorded when a row is first seen and recorded again just before its first
        /// shift.
        /// </summary>
        private readonly Dictionary<RectTransform, Vector3> _rowPositions = new Dictionary<RectTransform, Vector3>();
        private readonly HashSet<RectTransform> _shifted = new HashSet<RectTransform>();
        /// <summary>
        /// Shared corner buffer; Unity fills it bottom-left, top-left, top-right, bottom-right, so
        /// index 0 gives the left edge and index 2 the right.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];
        private CustomCosmetic _last;

        private void LateUpdate()
        {
            if (Menu == null || Menu.skinColorButtons == null) return;
            var preview = CostumeController.Preview;
            // With no previewed costume, Allowed and ButtonColor both return null, so hidden
            // buttons come back and game colors are restored.
            CustomCosmetic costume = preview != null && preview.HasCostume ? preview.Costume : null;
            var allowed = Allowed(costume);
            for (int i = 0; i < Menu.skinColorButtons.Count; i++)
            {
                Button b = Menu.skinColorButtons[i];
                if (b == null) continue;
                GameObject go = b.gameObject;
                // The button's list position is compared with the swatch indices from the costume
                // manifest.
                bool hide = allowed != null && !allowed.Contains(i);
                // Only buttons that are active are recorded, so ones already inactive are never
                // touched.
                if (hide && go.activeSelf) { go.SetActive(false); _hiddenByUs.Add(go); }
                else if (!hide && _hiddenByUs.Remove(go)) go.SetActive(true);
                Recolor(b, ButtonColor(costume, i));
            }
            _last = costume;
            // Skin buttons hidden above are inactive and drop out of Span, so the skin chart is
            // measured without them.
            FitRow(Menu.colorButtons);
            FitRow(Menu.skinColorButtons);
        }

        /// Scales a chart down to fit inside the widest scroll view of the menu,
        /// measured from `buttons` (the chart's own buttons), and shifts it back
        /// toward that view's center when it still sticks out.
        private void FitRow(List<Button> buttons)
        {
            // The row is the first button's parent; every button is measured but only this parent
            // is scaled and moved.
            var row = buttons != null && buttons.Count > 0 && buttons[0] != null
                ? buttons[0].transform.parent as RectTransform
                : null;
            if (row == null || !row.gameObject.activeInHierarchy) return;
            // The first time a row is seen, its current scale and position become the base.
            if (!_rowScales.TryGetValue(row, out Vector3 baseScale))
            {
                _rowScales[row] = baseScale = row.localScale;
                _rowPositions[row] = row.localPosition;
            }
            // With no visible scroll view of nonzero width, the row is left as it is.
            if (!TryGetBounds(out float min, out float max)) return;

            if (!Span(buttons, out float cur0, out float cur1) || row.localScale.x <= 0f) return;
            float curExtent = cur1 - cur0;
            // Converts the current width back to the base scale: a span of 300 at scale 0.5 with
            // base 1 gives 600; bounds 500 wide give available 480, so fit is 0.8.
            float baseExtent = curExtent / row.localScale.x * baseScale.x;
            // Keeps a 4% margin inside the view.
            float available = (max - min) * 0.96f;
            float fit = baseExtent > available ? available / baseExtent : 1f;
            var target = baseScale * fit;

            // Re-measure after applying the new scale.
            if ((row.localScale - target).sqrMagnitude > 1e-8f)
            {
                // The 1e-8 threshold skips rewriting an unchanged scale, so a settled row causes
                // no canvas rebuild.
                row.localScale = target;
                // Forces a layout update so the world corners measured next reflect the new scale.
                Canvas.ForceUpdateCanvases();
                if (!Span(buttons, out cur0, out cur1)) return;
            }

            // A chart that fits needs no centering: only undo a shift left over
            // from a previous cut.
            if (fit >= 1f)
            {
                // Restores the saved position only for rows that were shifted.
                if (_shifted.Remove(row) && _rowPositions.TryGetValue(row, out Vector3 original))
                    row.localPosition = original;
                return;
            }

            // Rigidly shift the whole row back toward the panel center.
            float shift = (min + max) * 0.5f - (cur0 + cur1) * 0.5f;
            // Offsets under 0.2% of the view width are ignored; a 500-wide view gives a 1-unit
            // dead zone. Bounds 0 to 500 and a span from -20 to 460 give a shift of 30.
            if (Mathf.Abs(shift) > (max - min) * 0.002f)
            {
                // Saves the position just before the first shift, so restoring returns the row to
                // where it was unshifted.
                if (!_shifted.Contains(row))
                {
                    _rowPositions[row] = row.localPosition;
                    _shifted.Add(row);
                }
                // Moves in world space, the same space the bounds and span were measured in.
                Vector3 p = row.position;
                row.position = new Vector3(p.x + shift, p.y, p.z);
            }
        }

        /// Horizontal span (world space) of a chart's active buttons.
        private bool Span(List<Button> buttons, out float min, out float max)
        {
            // Sentinels stay only when no button counted; the false result keeps callers from
            // using them.
            min = float.MaxValue;
            max = float.MinValue;
            int n = 0;
            foreach (Button b in buttons)
            {
                // Null or hidden buttons are skipped, so the span covers only what is on screen.
                if (b == null || !b.gameObject.activeInHierarchy) continue;
                ((RectTransform)b.transform).GetWorldCorners(_corners);
                min = Mathf.Min(min, _corners[0].x);
                max = Mathf.Max(max, _corners[2].x);
                n++;
            }
            return n > 0;
        }

        /// Scroll views around the chart: lateral bounds come from the widest one,
        /// measured on its viewport or, if it has none, its rect itself.
        private bool TryGetBounds(out float min, out float max)
        {
            min = max = 0f;
            float best = 0f;
            // The false argument leaves out inactive scroll views; on equal widths the first one
            // found is kept.
            foreach (var sr in Menu.GetComponentsInChildren<ScrollRect>(false))
            {
                RectTransform rt = sr.viewport != null ? sr.viewport : (RectTransform)sr.transform;
                rt.GetWorldCorners(_corners);
                float width = _corners[2].x - _corners[0].x;
                if (width > best) { best = width; min = _corners[0].x; max = _corners[2].x; }
            }
            // False when no active scroll view has a usable width.
            return best > 0.0001f;
        }

        /// Points a recolor button's visible swatch (its third child) at the
        /// previewed costume's color for that swatch, or restores the game's when
        /// there isn't one.
        private void Recolor(Button b, Color? color)
        {
            // Buttons with fewer than three children, or without an Image on the third, are left
            // alone.
            if (b.transform.childCount < 3) return;
            var img = b.transform.GetChild(2).GetComponent<Image>();
            if (img == null) return;
            if (color != null)
            {
                // The game color is saved only once, so later frames never save our own override
                // as the original.
                if (!_gameColors.ContainsKey(img)) _gameColors[img] = img.color;
                var c = color.Value;
                // Alpha is forced to 1 whatever the costume supplies.
                c.a = 1f;
                img.color = c;
            }
            else if (_gameColors.TryGetValue(img, out Color game))
            {
                // Restores only images this component changed, then forgets them.
                img.color = game;
                _gameColors.Remove(img);
            }
        }

        /// The swatch color the costume defines for a picker button (the button for
        /// its default swatch included), or null when it recolors nothing.
        private static Color? ButtonColor(CustomCosmetic c, int index)
        {
            var m = c?.Manifest.Costume;
            if (m == null) return null;
            float[] rgb = null;
            // The default swatch takes DefaultButtonColor unless a SkinColors entry with the same
            // index has its own ButtonColor, which wins.
            if (index == m.DefaultSwatch) rgb = m.DefaultButtonColor;
            var own = m.SkinColors?.FirstOrDefault(x => x != null && x.Index == index);
            if (own?.ButtonColor != null) rgb = own.ButtonColor;
            // Arrays with fewer than three values give null, so the game color is restored; values
            // past the third are ignored.
            if (rgb == null || rgb.Length < 3) return null;
            return new Color(rgb[0], rgb[1], rgb[2], 1f);
        }
        /// HideUnusedSkinColors allow-list: null when the rule doesn't apply
        /// (off, no costume, or a skin-tint material the player's own colors reach);
        /// otherwise every button is hidden except those of the listed swatches.
        private static HashSet<int> Allowed(CustomCosmetic c)
        {
            var m = c?.Manifest.Costume;
            if (m == null || !m.HideUnusedSkinColors) return null;
            // A skin-tint material turns the rule off, so every button stays visible.
            if (c.Manifest.Materials != null && c.Manifest.Materials.Any(mat => mat != null && mat.SkinTint)) return null;
            // Null entries are skipped and repeated indices merge; with indices 2 and 5 and
            // DefaultSwatch 0 the set is {0, 2, 5}, so every other button is hidden.
            var set = new HashSet<int>((m.SkinColors ?? new List<SkinColorVariantManifest>())
                .Where(v => v != null).Select(v => v.Index));
            set.Add(m.DefaultSwatch);
            return set;
        }

        /// <summary>
        /// Puts back every scale, shifted position, hidden button and swatch color, then clears the
        /// records so the next enable starts from the menu's current state; entries for destroyed
        /// objects are skipped.
        /// </summary>
        private void OnDisable()
        {
            foreach (var kv in _rowScales)
                if (kv.Key != null) kv.Key.localScale = kv.Value;
            foreach (var rt in _shifted)
                if (rt != null && _rowPositions.TryGetValue(rt, out Vector3 p)) rt.localPosition = p;
            _shifted.Clear();
            _rowScales.Clear();
            _rowPositions.Clear();
            foreach (var go in _hiddenByUs) if (go != null) go.SetActive(true);
            _hiddenByUs.Clear();
            foreach (var kv in _gameColors) if (kv.Key != null) kv.Key.color = kv.Value;
            _gameColors.Clear();
        }
    }
}
