// Stand-in for the game's customization menu (global namespace): PlayerCustomizationMenu with its
// category tabs, item grid and skin-colour row, PlayerCustomizationMenuTab,
// PlayerCustomizationCosmeticButton, the hover tooltip (CustomizationTooltip) and the
// serialized dictionary the menu keeps its category lists in. Initialize builds plain UI objects,
// lists every cosmetic the metadata label serves, and the buttons equip on the preview golfer and
// write the edited loadout. No layout or drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class SerializableDictionary<TKey, TValue>
{
    private Dictionary<TKey, TValue> internalDictionary = new Dictionary<TKey, TValue>();
    public TValue this[TKey key] { get => internalDictionary[key]; set => internalDictionary[key] = value; }
    public bool TryGetValue(TKey key, out TValue value) => internalDictionary.TryGetValue(key, out value);
}

/// <summary>Hover texts registered per UI rect.</summary>
public class CustomizationTooltip : MonoBehaviour
{
    public readonly Dictionary<RectTransform, (string title, string text)> entries = new Dictionary<RectTransform, (string, string)>();
    public void RegisterTooltip(RectTransform rect, string title, string text) => entries[rect] = (title, text);
    public void DeregisterTooltip(RectTransform rect) => entries.Remove(rect);
}

public class PlayerCustomizationMenuTab : MonoBehaviour
{
    public Button button;
    public Image icon;
    public GameObject unequipWarning, notOwnedWarning, selected;
}

public class PlayerCustomizationCosmeticButton : MonoBehaviour
{
    public RectTransform price, buy, fallbackText;
    public GameObject unlockedHighlight, highlight;
    public Image icon;
    public Button select;
}

public class PlayerCustomizationMenu : MonoBehaviour
{
    private class MetadataReference
    {
        public PlayerCosmeticsMetadata metadata;
        public string metadataKey;
    }

    /// <summary>The game's Addressables label on every cosmetic's metadata.</summary>
    public const string MetadataLabel = "cosmetics-metadata";
    public const int LoadoutCount = 3;

    public static PlayerCustomizationMenu Instance { get; private set; }
    public static bool HasInstance => Instance != null;

    public PlayerCustomizationCosmeticButton buttonTemplate;
    public RectTransform cosmeticsGrid;
    public Sprite defaultButtonBackground;
    public CustomizationTooltip tooltip;
    public List<PlayerCustomizationCosmeticButton> cosmeticsButtons = new List<PlayerCustomizationCosmeticButton>();
    public List<Button> skinColorButtons = new List<Button>();
    public List<Button> colorButtons = new List<Button>();
    public GameObject skinColorTemplate;
    public PlayerCustomizationMenuTab[] outfitCategory;
    public PlayerCustomizationMenuTab[] tabs;
    /// <summary>The player whose loadouts are edited and the golfer that previews them.</summary>
    public PlayerCosmetics player;
    public PlayerCosmeticsSwitcher preview;

    private SerializableDictionary<PlayerCosmeticsMetadata.Category, List<MetadataReference>> categories;
    private PlayerCosmeticsMetadata.Category currentCategory;
    private int selectedLoadout;
    private Team currentTeam;

    void Awake() => Instance = this;

    static readonly PlayerCosmeticsMetadata.Category[] OutfitRow =
    {
        PlayerCosmeticsMetadata.Category.Hat, PlayerCosmeticsMetadata.Category.Hair, PlayerCosmeticsMetadata.Category.Clothing,
        PlayerCosmeticsMetadata.Category.Shoes, PlayerCosmeticsMetadata.Category.Headgear,
    };

    static GameObject Ui(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>Builds the tabs, the grid and its button template, the skin row and the category lists.</summary>
    public void Initialize()
    {
        tooltip = GetComponent<CustomizationTooltip>() ?? gameObject.AddComponent<CustomizationTooltip>();
        if (preview == null && player != null) preview = player.GetComponentInChildren<PlayerCosmeticsSwitcher>(true);
        currentTeam = preview != null ? preview.team : Team.None;

        var outfit = Ui("Outfit Tabs", transform).transform;
        var other = Ui("Other Tabs", transform).transform;
        int count = Enum.GetValues(typeof(PlayerCosmeticsMetadata.Category)).Cast<int>().Max() + 1;
        tabs = new PlayerCustomizationMenuTab[count];
        for (int i = 0; i < count; i++)
        {
            var cat = (PlayerCosmeticsMetadata.Category)i;
            var go = Ui(cat + " Tab", OutfitRow.Contains(cat) ? outfit : other, typeof(PlayerCustomizationMenuTab), typeof(Image), typeof(Button));
            var tab = go.GetComponent<PlayerCustomizationMenuTab>();
            tab.button = go.GetComponent<Button>();
            tab.icon = Ui("Icon", go.transform, typeof(Image)).GetComponent<Image>();
            tab.selected = Ui("Selected", go.transform);
            tab.unequipWarning = Ui("Unequip Warning", go.transform);
            tab.notOwnedWarning = Ui("Not Owned Warning", go.transform);
            tab.selected.SetActive(false); tab.unequipWarning.SetActive(false); tab.notOwnedWarning.SetActive(false);
            int index = i;
            tab.button.onClick.AddListener(() => SetCategory(index, false));
            tabs[i] = tab;
        }
        outfitCategory = OutfitRow.Select(c => tabs[(int)c]).ToArray();

        var scroll = Ui("Grid View", transform, typeof(ScrollRect));
        ((RectTransform)scroll.transform).sizeDelta = new Vector2(600, 400);
        cosmeticsGrid = (RectTransform)Ui("Grid", scroll.transform).transform;
        var template = Ui("Cosmetic Button", transform, typeof(PlayerCustomizationCosmeticButton));
        buttonTemplate = template.GetComponent<PlayerCustomizationCosmeticButton>();
        buttonTemplate.select = Ui("Select", template.transform, typeof(Image), typeof(Button)).GetComponent<Button>();
        buttonTemplate.select.image.sprite = defaultButtonBackground;
        buttonTemplate.icon = Ui("Icon", template.transform, typeof(Image)).GetComponent<Image>();
        buttonTemplate.highlight = Ui("Highlight", template.transform);
        buttonTemplate.unlockedHighlight = Ui("Unlocked", template.transform);
        buttonTemplate.price = (RectTransform)Ui("Price", template.transform).transform;
        buttonTemplate.buy = (RectTransform)Ui("Buy", template.transform).transform;
        buttonTemplate.fallbackText = (RectTransform)Ui("Fallback Text", template.transform).transform;
        template.SetActive(false);

        var row = Ui("Skin Colors", transform).transform;
        skinColorTemplate = Ui("Skin Color", transform, typeof(Image), typeof(Button));
        Ui("Frame", skinColorTemplate.transform); Ui("Selected", skinColorTemplate.transform); Ui("Swatch", skinColorTemplate.transform, typeof(Image));
        skinColorTemplate.SetActive(false);
        skinColorButtons = PlayerCosmeticsSwitcher.SkinPalette.Select((color, i) =>
        {
            var b = Instantiate(skinColorTemplate, row).GetComponent<Button>();
            b.gameObject.SetActive(true);
            b.transform.GetChild(2).GetComponent<Image>().color = color;
            b.onClick.AddListener(() => SetSkinColorIndex(i, true, true));
            return b;
        }).ToList();

        categories = new SerializableDictionary<PlayerCosmeticsMetadata.Category, List<MetadataReference>>();
        for (int i = 0; i < count; i++) categories[(PlayerCosmeticsMetadata.Category)i] = new List<MetadataReference>();
        foreach (var location in Addressables.LoadResourceLocationsAsync(MetadataLabel, typeof(PlayerCosmeticsMetadata)).WaitForCompletion())
        {
            var metadata = Addressables.LoadAssetAsync<PlayerCosmeticsMetadata>(location).WaitForCompletion();
            if (metadata == null || metadata.IsHidden()) continue;
            categories[metadata.category].Add(new MetadataReference { metadata = metadata, metadataKey = metadata.PersistentGuid });
        }
        SetCategory((int)PlayerCosmeticsMetadata.Category.Hat, true);
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
        cosmeticsButtons.Clear();
    }

    /// <summary>Opens a category: selects its tab and fills the grid with its items.</summary>
    public void SetCategory(int category, bool force)
    {
        if (!force && (int)currentCategory == category) return;
        currentCategory = (PlayerCosmeticsMetadata.Category)category;
        for (int i = 0; i < tabs.Length; i++) SetTabSelected(tabs[i], i == category, force);
        UpdateCosmeticsButtons();
        UpdateSkinColorButtonVisibility();
    }

    void SetTabSelected(PlayerCustomizationMenuTab tab, bool selected, bool instant)
    {
        if (tab != null && tab.selected != null) tab.selected.SetActive(selected);
    }

    /// <summary>Button 0 takes the slot off; button i shows entry i-1 of the category's list.</summary>
    void UpdateCosmeticsButtons()
    {
        var list = categories.TryGetValue(currentCategory, out var l) ? l : new List<MetadataReference>();
        while (cosmeticsButtons.Count < list.Count + 1)
        {
            var b = Instantiate(buttonTemplate, cosmeticsGrid);
            int index = cosmeticsButtons.Count;
            b.select.onClick.AddListener(() => OnCosmeticButtonPressed(index));
            cosmeticsButtons.Add(b);
        }
        var equipped = preview != null ? preview.Equipped(currentCategory) : null;
        for (int i = 0; i < cosmeticsButtons.Count; i++)
        {
            var button = cosmeticsButtons[i];
            button.gameObject.SetActive(i <= list.Count);
            if (i == 0 || i > list.Count) { button.highlight.SetActive(i == 0 && equipped == null); continue; }
            var metadata = list[i - 1].metadata;
            button.icon.sprite = metadata.icon;
            button.highlight.SetActive(equipped != null && equipped.metadataKey == list[i - 1].metadataKey);
            bool owned = CosmeticsUnlocksManager.OwnsCosmetic(metadata);
            button.unlockedHighlight.SetActive(owned);
            button.price.gameObject.SetActive(!owned && metadata.cost > 0);
            button.buy.gameObject.SetActive(!owned);
            RegisterTooltip(button, metadata);
        }

        void RegisterTooltip(PlayerCustomizationCosmeticButton button, PlayerCosmeticsMetadata metadata)
        {
            var rect = button.select.image != null ? button.select.image.rectTransform : (RectTransform)button.select.transform;
            tooltip.RegisterTooltip(rect, metadata.name, metadata.category.ToString());
        }
    }

    /// <summary>Skin colours show outside the club and ball pages, for the colours the team allows.</summary>
    void UpdateSkinColorButtonVisibility()
    {
        bool page = currentCategory != PlayerCosmeticsMetadata.Category.Club && currentCategory != PlayerCosmeticsMetadata.Category.Golfball;
        for (int i = 0; i < skinColorButtons.Count; i++)
            skinColorButtons[i].gameObject.SetActive(page && PlayerCosmeticsSwitcher.ValidateSkinColorForTeam(i, currentTeam) == i);
    }

    /// <summary>Selects the saved loadout that the menu edits and previews it.</summary>
    public void SetLoadout(int loadout)
    {
        selectedLoadout = Mathf.Clamp(loadout, 0, LoadoutCount - 1);
        if (player != null && preview != null && player.loadouts.TryGetValue(currentTeam, out var list))
            list[selectedLoadout].Apply(preview, currentTeam, PlayerCosmetics.LoadoutSlot.Club | PlayerCosmetics.LoadoutSlot.GolfBall | PlayerCosmetics.LoadoutSlot.Body | PlayerCosmetics.LoadoutSlot.SkinColor);
        UpdateCosmeticsButtons();
    }

    /// <summary>Equips the pressed grid item, or takes the slot off for button 0.</summary>
    void OnCosmeticButtonPressed(int index)
    {
        var list = categories[currentCategory];
        var key = index <= 0 || index > list.Count ? null
            : new PlayerCosmeticsSwitcher.CosmeticKey { metadataKey = list[index - 1].metadataKey };
        GetSetCosmeticCallback(currentCategory)(key, true);
        UpdateCosmeticsButtons();
    }

    ref PlayerCosmetics.Loadout EditedLoadout()
    {
        if (!player.loadouts.TryGetValue(currentTeam, out var list)) player.loadouts[currentTeam] = list = new PlayerCosmetics.Loadout[LoadoutCount];
        return ref list[selectedLoadout];
    }

    /// <summary>A setter that previews a key in the category and, when saved, writes it into the edited loadout.</summary>
    Action<PlayerCosmeticsSwitcher.CosmeticKey, bool> GetSetCosmeticCallback(PlayerCosmeticsMetadata.Category category) => (key, save) =>
    {
        if (preview != null) preview.SetCosmetic(category, key);
        if (!save || player == null) return;
        if (category == PlayerCosmeticsMetadata.Category.Club) EditedLoadout().club = key;
        else if (category == PlayerCosmeticsMetadata.Category.Golfball) EditedLoadout().golfBall = key;
        else if (category == PlayerCosmeticsMetadata.Category.Clothing) EditedLoadout().body = key;
    };

    /// <summary>Sets the preview's skin colour; a player's pick is saved into the edited loadout.</summary>
    void SetSkinColorIndex(int index, bool isPlayerSelection, bool save)
    {
        index = PlayerCosmeticsSwitcher.ValidateSkinColorForTeam(index, currentTeam);
        if (preview != null) preview.SetSkinColorIndex(index);
        if (save && player != null) EditedLoadout().skinColorIndex = index;
        for (int i = 0; i < skinColorButtons.Count; i++) skinColorButtons[i].transform.GetChild(1).gameObject.SetActive(i == index);
    }
}
