/*
 * Builds the costume, star and dice button sprites at runtime by sampling a shape function over a
 * square texture, and caches each sprite in a static field on first access. Make, and MakeCostume,
 * which repeats the same loop with Inside, turn the share of 16 sub-samples per pixel that fall in
 * the shape into the alpha of a white pixel. The shape tests work in 0..1 with v measured
 * downward: InsideStar tests a point against the StarPts polygon, InsideDice is a rounded square
 * minus five pips, and Inside is a figure made of one circle and capsules.
 */
using UnityEngine;

namespace SBGCosmetics.Core;

/// <summary>
/// Button glyphs: a figure, a star, dice.
/// <para>
/// Drawn in code as white shapes on a transparent square, so they can be
/// tinted, rather than shipped as an asset, so there is no sprite file to
/// have to keep in step.
/// </para>
/// </summary>
public static class GeneratedIcons
{
    private static Sprite? _costume;

    /// <summary>A small standing figure, for the costume slot.</summary>
    public static Sprite Costume => _costume != null ? _costume : (_costume = MakeCostume());

    private static Sprite? _star;
    private static Sprite? _dice;

    public static Sprite Star => _star != null ? _star : (_star = Make("SBG_Star", 64, InsideStar));
    public static Sprite Dice => _dice != null ? _dice : (_dice = Make("SBG_Dice", 128, InsideDice));

    private static Sprite Make(string name, int n, System.Func<float, float, bool> inside)
    {
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
        {
            name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
        };
        var px = new Color32[n * n];
        for (var y = 0; y < n; y++)
        for (var x = 0; x < n; x++)
        {
            // 4x4 supersampling, so the edge of a small icon isn't one pixel jagged.
            var hits = 0;
            for (var sy = 0; sy < 4; sy++)
            for (var sx = 0; sx < 4; sx++)
            {
                var u = (x + (sx + 0.5f) / 4f) / n;
                var v = 1f - (y + (sy + 0.5f) / 4f) / n; // v runs downward, 0 at the top
                if (inside(u, v)) hits++;
            }
            // Alpha follows coverage: 16 hits give 255, and 8 hits give 8*255/16 = 127 in integer
            // division.
            px[y * n + x] = new Color32(255, 255, 255, (byte)(hits * 255 / 16));
        }
        tex.SetPixels32(px);
        // Uploads the pixels without mipmaps and marks the texture no longer readable, which drops
        // its CPU-side copy.
        tex.Apply(false, true);
        // DontUnloadUnusedAsset keeps the cached texture and sprite alive through
        // Resources.UnloadUnusedAssets.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // The pivot is the centre, at 100 pixels per unit.
        var s = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        s.name = name;
        s.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return s;
    }

    private static readonly Vector2[] StarPts = BuildStar();

    private static Vector2[] BuildStar()
    {
        // A conventional 5-pointed star: five outer points alternating with five
        // inner ones, about the middle of the square.
        var pts = new Vector2[10];
        for (var i = 0; i < 10; i++)
        {
            // Starts at π/2, which lands at the top because v subtracts the sine, and steps 36°
            // each time. Even i are outer tips at radius 0.48 and odd i are inner corners at 0.2,
            // so i = 0 gives (0.5, 0.05).
            var ang = Mathf.PI / 2f + i * Mathf.PI / 5f;
            var r = i % 2 == 0 ? 0.48f : 0.2f;
            pts[i] = new Vector2(0.5f + Mathf.Cos(ang) * r, 0.53f - Mathf.Sin(ang) * r);
        }
        return pts;
    }

    private static bool InsideStar(float u, float v)
    {
        // Even-odd rule point-in-polygon test.
        var inside = false;
        for (int i = 0, j = StarPts.Length - 1; i < StarPts.Length; j = i++)
        {
            var a = StarPts[i]; var b = StarPts[j];
            // A ray going right from (u, v) flips inside at each edge it crosses. The first test
            // only passes when a.y and b.y differ, so the divisor is never zero.
            if ((a.y > v) != (b.y > v) && u < (b.x - a.x) * (v - a.y) / (b.y - a.y) + a.x)
                inside = !inside;
        }
        return inside;
    }

    private static bool InsideDice(float u, float v)
    {
        float x = Mathf.Abs(u - 0.5f), y = Mathf.Abs(v - 0.5f);
        // rounded square
        var dx = Mathf.Max(x - 0.30f, 0f); var dy = Mathf.Max(y - 0.30f, 0f);
        // The distance from the inner 0.30 square must be at most 0.1, which rounds the corners.
        // For (0.85, 0.85), dx = dy = 0.05 and 0.005 ≤ 0.01, so the point is inside.
        if (dx * dx + dy * dy > 0.1f * 0.1f) return false;
        // pips: centre, and opposite corners in both orders
        var pips = new Vector2[] { new(0.5f, 0.5f), new(0.30f, 0.30f), new(0.70f, 0.70f), new(0.30f, 0.70f), new(0.70f, 0.30f) };
        foreach (var p in pips)
        {
            // Each pip is a transparent hole of radius 0.075.
            if (Circle(u - p.x, v - p.y, 0.075f)) return false;
        }
        return true;
    }

    private static Sprite MakeCostume()
    {
        const int n = 128;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
        {
            name = "SBG_CostumeIcon", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
        };
        var px = new Color32[n * n];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
            {
                var hits = 0;
                for (var sy = 0; sy < 4; sy++)
                for (var sx = 0; sx < 4; sx++)
                {
                    var u = (x + (sx + 0.5f) / 4f) / n;
                    var v = 1f - (y + (sy + 0.5f) / 4f) / n; // v runs downward, 0 at the top
                    if (Inside(u, v)) hits++;
                }
                px[y * n + x] = new Color32(255, 255, 255, (byte)(hits * 255 / 16));
            }
        tex.SetPixels32(px);
        tex.Apply(false, true);
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var s = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        s.name = "SBG_CostumeIcon";
        s.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return s;
    }

    // The glyph, in 0..1 with v running downward, as a small standing figure.
    private static bool Inside(float u, float v)
    {
        // x is centred on 0, so the left and right arms and legs mirror by sign.
        float x = u - 0.5f;
        // head
        if (Circle(x, v - 0.2f, 0.15f)) return true;
        // shoulders and torso
        if (Capsule(x, v, 0f, 0.38f, 0f, 0.62f, 0.15f)) return true;
        // arms
        if (Capsule(x, v, -0.17f, 0.40f, -0.27f, 0.62f, 0.055f)) return true;
        if (Capsule(x, v, 0.17f, 0.40f, 0.27f, 0.62f, 0.055f)) return true;
        // legs
        if (Capsule(x, v, -0.08f, 0.68f, -0.10f, 0.90f, 0.065f)) return true;
        if (Capsule(x, v, 0.08f, 0.68f, 0.10f, 0.90f, 0.065f)) return true;
        return false;
    }

    private static bool Circle(float x, float y, float r) => x * x + y * y <= r * r;

    private static bool Capsule(float x, float y, float ax, float ay, float bx, float by, float r)
    {
        var dx = bx - ax; var dy = by - ay;
        // t projects the point onto segment a–b and is clamped to 0..1. Beyond the ends, the
        // distance is taken to the nearer endpoint, which gives the capsule its rounded caps.
        var t = Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy));
        var ex = ax + t * dx - x; var ey = ay + t * dy - y;
        return ex * ex + ey * ey <= r * r;
    }
}
