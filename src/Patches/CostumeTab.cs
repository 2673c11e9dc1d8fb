/*
 * Adds a Costume tab to the customization menu by cloning an existing tab and rewiring its click
 * to open the Clothing category in costume mode. The SetCategory hooks clear that mode when
 * another tab is chosen by hand and fix the tab highlights. FilterClothing rewrites the menu's
 * private Clothing list so that the costume page shows only costumes and Clothing shows the rest,
 * parking the other items in a stash between calls. All state is static and shared across calls;
 * Reset clears it so a new menu can get its own tab. Private menu members are reached by
 * reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using HarmonyLib;
using SBGCosmetics.API;
using SBGCosmetics.Core;
using SBGCosmetics.Costume;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace SBGCosmetics.Patches
{
    // ---------------- the Costume tab ----------------

    public static class CostumeTab
    {
        // Adds a Costume tab cloned from an outfit tab; FilterClothing moves
        // the costumes between it and the Clothing tab.

        static readonly Type MenuType = typeof(PlayerCustomizationMenu);
        /// <summary>
        /// These are looked up once. If RefType or CategoriesField comes back null, FilterClothing
        /// returns without changes.
        /// </summary>
        static readonly Type RefType = AccessTools.Inner(MenuType, "MetadataReference");
        static readonly FieldInfo RefMetadata = AccessTools.Field(RefType, "metadata");

        static readonly FieldInfo CategoriesField = AccessTools.Field(MenuType, "categories");
        static readonly FieldInfo CurrentCategoryField = AccessTools.Field(MenuType, "currentCategory");
        static readonly MethodInfo SetCategory2 = AccessTools.Method(MenuType, "SetCategory", new[] { typeof(int), typeof(bool) });
        static readonly MethodInfo SetTabSelected = AccessTools.Method(MenuType, "SetTabSelected");

        /// <summary>
        /// True while the costume page is shown; that page reuses the Clothing category as its
        /// host.
        /// </summary>
        public static bool CostumeMode;

        // Costumes parked while Clothing is filtered, in original order.
        static readonly List<object> _stash = new List<object>();
        /// <summary>
        /// Each item's index from when it was first seen. Because this map is only cleared by
        /// Reset, items A, B, C get 0, 1, 2 and sort back to A, B, C after C is parked and
        /// returned.
        /// </summary>
        static readonly Dictionary<object, int> _order = new Dictionary<object, int>();

        static PlayerCustomizationMenuTab _tab;
        /// <summary>
        /// True only during Open's SetCategory call, so BeforeSetCategory keeps costume mode for
        /// that switch.
        /// </summary>
        static bool _switching;

        public static PlayerCustomizationMenuTab Tab => _tab;

        public static void Create(PlayerCustomizationMenu menu)
        {
            // The swatch filter lives on the menu; add it once.
            if (menu != null && menu.GetComponent<SkinSwatchFilter>() == null)
                menu.gameObject.AddComponent<SkinSwatchFilter>().Menu = menu;

            // The swatch filter above is added even when this returns early. Only one tab exists
            // until Reset clears _tab.
            if (_tab != null || !Plugin.CfgCostumeTab.Value) return;

            bool anyCostumes = CosmeticRegistry.All.Any(c => c.IsCostume);
            // An empty tab is just a layout hole.
            if (!anyCostumes) return;

            var tabs = menu.outfitCategory;
            if (tabs == null || tabs.Length == 0 || tabs.Last() == null)
            {
                Plugin.Log.LogWarning("Costume tab: outfit row not found.");
                return;
            }

            // Prefer tab 13 as the template, else the last outfit tab.
            var template = menu.tabs != null && 13 < menu.tabs.Length && menu.tabs[13] != null
                ? menu.tabs[13]
                : tabs.Where(t => t != null).OrderBy(t => t.transform.GetSiblingIndex()).Last();
            // A fixed template index is used when it is present; otherwise the last non-null
            // outfit tab in sibling order. The clone goes under the same parent, right after the
            // template, with the template's active state.
            GameObject newTab = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent, false);
            newTab.name = "SBG Costume Tab";
            newTab.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);
            newTab.SetActive(template.gameObject.activeSelf);

            // Keep the new tab's visibility in step with its template.
            TabVisibilityMirror mirror;
            // The template keeps one mirror; an existing mirror has its Target replaced, so it
            // follows only the latest clone.
            if (!template.gameObject.TryGetComponent<TabVisibilityMirror>(out mirror))
                mirror = template.gameObject.AddComponent<TabVisibilityMirror>();
            mirror.Target = newTab;

            _tab = newTab.GetComponent<PlayerCustomizationMenuTab>();
            // A clone without a tab component or button is destroyed and _tab is cleared, so a
            // later Create can try again.
            if (_tab == null || _tab.button == null)
            {
                UnityEngine.Object.Destroy(newTab);
                _tab = null;
                return;
            }

            // The tab opens the costume page instead of its template's category.
            _tab.button.onClick = new Button.ButtonClickedEvent();
            _tab.button.onClick.AddListener(() => Open(menu));
            if (_tab.icon != null)
            {
                _tab.icon.sprite = GeneratedIcons.Costume;
                _tab.icon.overrideSprite = null;
                _tab.icon.preserveAspect = true;
                _tab.icon.enabled = true;
            }
            // Warnings copied from the template are hidden on the new tab.
            if (_tab.unequipWarning != null) _tab.unequipWarning.SetActive(false);
            if (_tab.notOwnedWarning != null) _tab.notOwnedWarning.SetActive(false);

            // Starts unselected, since the clone may carry the template's highlight.
            Select(menu, _tab, false);

            // A failed tooltip registration is ignored; the tab still works without it.
            try { menu.tooltip?.RegisterTooltip((RectTransform)_tab.transform, "Costume", "Full-body costumes"); }
            catch { }

            Plugin.Log.LogInfo("Costume tab added to the customization menu.");
        }

        public static void Open(PlayerCustomizationMenu menu)
        {
            CostumeMode = true;
            _switching = true;
            // The finally block clears _switching even when Invoke throws; otherwise a later
            // manual switch would keep costume mode on.
            try { SetCategory2.Invoke(menu, new object[] { (int)PlayerCosmeticsMetadata.Category.Clothing, true }); }
            finally { _switching = false; }
        }

        // Selecting another tab by hand takes the page back.
        internal static void BeforeSetCategory(ref bool force)
        {
            // Any switch not made by Open turns costume mode off, including a direct click on the
            // Clothing tab; leaving the costume page forces the switch, since that page already
            // stands on the Clothing category and the game would return early.
            if (_switching) return;
            if (CostumeMode) force = true;
            CostumeMode = false;
        }

        // Highlights our tab on the costume page and unhighlights the
        // Clothing tab there.
        internal static void AfterSetCategory(PlayerCustomizationMenu menu, int category)
        {
            if (_tab == null) return;

            // With costume mode on and the category Clothing, our tab is selected and the Clothing
            // tab is deselected; any other case deselects our tab.
            bool onOurTab = CostumeMode && category == (int)PlayerCosmeticsMetadata.Category.Clothing;
            Select(menu, _tab, onOurTab);

            if (onOurTab && menu.tabs != null && category < menu.tabs.Length && menu.tabs[category] != null)
                Select(menu, menu.tabs[category], false);
        }

        static void Select(PlayerCustomizationMenu menu, PlayerCustomizationMenuTab tab, bool on)
        {
            // If the reflected call throws, including when the method was not found and the
            // reference is null, the tab's selected object is toggled directly instead.
            try { SetTabSelected.Invoke(menu, new object[] { tab, on, false }); }
            catch
            {
                if (tab.selected != null) tab.selected.SetActive(on);
            }
        }

        // ---------------- filtering ----------------

        // Moves costumes in or out of the Clothing list so each page shows
        // only its own items.
        internal static void FilterClothing(PlayerCustomizationMenu menu)
        {
            if (RefType == null || CategoriesField == null) return;

            PlayerCosmeticsMetadata.Category current = (PlayerCosmeticsMetadata.Category)CurrentCategoryField.GetValue(menu);
            object categories = CategoriesField.GetValue(menu);
            // The dictionary is reached through the categories object's private internalDictionary
            // field; without a Clothing entry nothing changes.
            IDictionary dict = categories == null ? null : AccessTools.Field(categories.GetType(), "internalDictionary")?.GetValue(categories) as IDictionary;
            if (dict == null || !dict.Contains(PlayerCosmeticsMetadata.Category.Clothing)) return;

            IList bucket = dict[PlayerCosmeticsMetadata.Category.Clothing] as IList;
            if (bucket == null) return;

            // Merge back the parked items and restore their original order.
            var all = bucket.Cast<object>().Concat(_stash).Distinct().ToList();
            // Items not seen before get the next index, so newcomers sort after the known ones.
            foreach (var r in all) if (!_order.ContainsKey(r)) _order[r] = _order.Count;
            all.Sort((a, b) => _order[a].CompareTo(_order[b]));
            // Both lists are emptied first, so each item ends up in exactly one of them.
            _stash.Clear();
            bucket.Clear();

            bool wantCostumes = CostumeMode && current == PlayerCosmeticsMetadata.Category.Clothing && _tab != null;
            foreach (var r in all)
            {
                // Items not in the registry, such as base cosmetics, count as non-costume.
                bool costume = CosmeticRegistry.TryGetByMetadata(RefMetadata.GetValue(r) as PlayerCosmeticsMetadata, out var def) && def.IsCostume;
                // Without a tab every item stays visible, so costumes show in Clothing. With a
                // tab, the Clothing page keeps non-costumes and parks costumes, and the costume
                // page does the reverse.
                if (_tab == null || costume == wantCostumes) bucket.Add(r);
                else _stash.Add(r);
            }
        }

        internal static void Reset()
        {
            // Only references are dropped; no tab object is destroyed here. Clearing _order
            // releases the previous menu's items.
            _tab = null;
            _stash.Clear();
            _order.Clear();
            CostumeMode = false;
        }
    }
}
