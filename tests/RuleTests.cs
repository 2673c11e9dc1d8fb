// The rules and error paths the jobs rest on.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using SBGCosmetics;
using SBGCosmetics.Core;
using UnityEngine.LowLevel;
using Xunit;

public class RuleTests
{
    public RuleTests() => World.Start();

    [Theory]
    [InlineData(" Full Body ", CosmeticCategory.Costume)]
    [InlineData("eyes", CosmeticCategory.Eyes)]
    public void CategoriesParseByNameOrAlias(string text, CosmeticCategory expected)
    {
        // The padded, capitalised alias parses like the lower-case form in the robot manifest.
        Assert.True(CustomCosmetic.TryParseCategory(text, out var c));
        Assert.Equal(expected, c);
    }

    [Fact]
    public void UnknownOrBlankCategoriesAreRefused()
    {
        Assert.False(CustomCosmetic.TryParseCategory(null, out var c));
        // A failed parse leaves the out value as Hat; Costume maps to the game's Clothing
        // category, the slot costumes are equipped on.
        Assert.Equal(CosmeticCategory.Hat, c);
        Assert.False(CustomCosmetic.TryParseCategory("spaceship", out _));
        Assert.Equal(PlayerCosmeticsMetadata.Category.Clothing, CustomCosmetic.ToGame(CosmeticCategory.Costume));
    }

    [Fact]
    public void BadManifestsAreRefusedWithTheReason()
    {
        // Each manifest in the refused bundle logs its reason, and none of the refused ids reach
        // ById.
        Assert.True(World.Logged("manifest without id"));
        Assert.True(World.Logged("t.badcat: unknown category 'spaceship'"));
        Assert.True(World.Logged("t.noprefab: prefab 'missing.prefab' not found"));
        Assert.True(World.Logged("T.CAP: duplicate id"));
        Assert.Equal("cap.prefab", World.Get("t.cap").Manifest.Prefab);
        Assert.False(CosmeticRegistry.ById.ContainsKey("t.badcat") || CosmeticRegistry.ById.ContainsKey("t.noprefab"));
    }

    [Fact]
    public void GuidsComeFromTheIdAndSalt()
    {
        var cap = World.Get("t.cap");
        // The guid is Key of salt and id, 32 lowercase hex characters and distinct from the model
        // key; a/bc differing from ab/c shows the two parts are not simply joined.
        Assert.Equal(CustomCosmetic.Key("sbgcos", "t.cap"), cap.PersistentGuid);
        Assert.Matches("^[0-9a-f]{32}$", cap.PersistentGuid);
        Assert.NotEqual(cap.PersistentGuid, cap.ModelKey);
        Assert.NotEqual(CustomCosmetic.Key("a", "bc"), CustomCosmetic.Key("ab", "c"));
    }

    [Fact]
    public void UnknownBonesFoldOntoAncestorsOrRoot()
    {
        World.Golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Clothing, World.KeyOf("t.shirt"));
        World.Golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Shoes, World.KeyOf("t.shoes"));
        // Vertex 2 uses each mesh's third bone: the shirt's Tool1 is expected to fold onto R_Wrist
        // and the shoes' Cape onto Root.
        Assert.Equal(Array.IndexOf(GameRigCache.BodyBoneNames, "R_Wrist"), World.Golfer.bodyRenderer.sharedMesh.boneWeights[2].boneIndex0);
        Assert.Equal(Array.IndexOf(GameRigCache.ShoeBoneNames, "Root"), World.Golfer.shoesRenderer.sharedMesh.boneWeights[2].boneIndex0);
    }

    static string RandomFile => Path.Combine(Paths.ConfigPath, "SBGCosmetics_Random.json");
    /// <summary>
    /// Nulls the private static cache by reflection so the next call reads the file again; the
    /// field name must match RandomLoadouts.
    /// </summary>
    static void Reload() => typeof(RandomLoadouts).GetField("_data", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

    [Fact]
    public void MissingOrUnreadableModesReadAsOff()
    {
        File.WriteAllText(RandomFile, "{ \"Modes\": { \"Red:1\": { \"Club\": \"Sometimes\" }, \"Red:2\": null } }");
        Reload();
        // Sometimes is no mode and Red:2 is null; both, and a team with no entry, read as Off
        // instead of throwing.
        Assert.Equal(RandomMode.Off, RandomLoadouts.GetMode(Team.Red, 1, RandomSlot.Club));
        Assert.Equal(RandomMode.Off, RandomLoadouts.GetMode(Team.Red, 2, RandomSlot.Club));
        Assert.Equal(RandomMode.Off, RandomLoadouts.GetMode(Team.Blue, 1, RandomSlot.Club));
        // Unparsable JSON also reads as Off and logs a message containing Couldn't read.
        File.WriteAllText(RandomFile, "{ not json");
        Reload();
        Assert.Equal(RandomMode.Off, RandomLoadouts.GetMode(Team.Red, 1, RandomSlot.Club));
        Assert.True(World.Logged("Couldn't read"));
    }

    [Fact]
    public void RandomSettingsSurviveAReload()
    {
        File.Delete(RandomFile);
        Reload();
        RandomLoadouts.SetMode(Team.Blue, 2, RandomSlot.Club, RandomMode.Random);
        RandomLoadouts.SetMode(Team.Blue, 2, RandomSlot.Skin, RandomMode.Random);
        // Setting Skin back to Off before the reload must keep any Random for Skin out of the
        // saved file.
        RandomLoadouts.SetMode(Team.Blue, 2, RandomSlot.Skin, RandomMode.Off);
        // ToggleFavorite returns true when it adds and false when it removes, and favourites
        // survive the reload.
        Assert.True(RandomLoadouts.ToggleFavorite(RandomSlot.Club, "abc"));
        Reload();
        Assert.Equal(RandomMode.Random, RandomLoadouts.GetMode(Team.Blue, 2, RandomSlot.Club));
        Assert.Equal(RandomMode.Off, RandomLoadouts.GetMode(Team.Blue, 2, RandomSlot.Skin));
        Assert.DoesNotContain("Skin\": \"Random", File.ReadAllText(RandomFile));
        Assert.True(RandomLoadouts.IsFavorite(RandomSlot.Club, "abc"));
        Assert.False(RandomLoadouts.ToggleFavorite(RandomSlot.Club, "abc"));
    }

    static string SpawnLog(string modeOverride)
    {
        Plugin.CfgScaleModeOverride.Value = modeOverride;
        // The log count marks where this spawn's lines start, and Single fails unless exactly one
        // spawn line follows; the override is reset in finally because the config is shared.
        int from = World.Log.Count;
        try
        {
            World.Golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Clothing, World.KeyOf("t.robot"));
            PlayerLoop.RunFrames(3);
            World.Golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Clothing, null);
            PlayerLoop.RunFrames(2);
        }
        finally { Plugin.CfgScaleModeOverride.Value = ""; }
        return World.Log.Skip(from).Select(e => e.Data.ToString()).Single(l => l.StartsWith("Costume 't.robot' on Golfer"));
    }

    [Fact]
    public void CostumeScaleModesFitTheModelToTheGolfer()
    {
        // Each spawn logs its scale mode and factor; an unknown override such as bogus still
        // spawns and logs a mode.
        Assert.Contains("Body scale 1,", SpawnLog(""));
        Assert.Contains("Head scale 0.932,", SpawnLog("head"));
        Assert.Contains("None scale 1,", SpawnLog("None"));
        Assert.Contains("Height scale 1.5,", SpawnLog("bogus"));
    }
}
