/*
 * Builds a TextMeshPro font asset at runtime from two embedded resources: a CSV of face and glyph
 * metrics and a PNG distance-field atlas. Build parses the CSV into glyph and character tables,
 * decodes the atlas into a texture, and makes a distance-field material for it. It then writes the
 * tables into the asset's private fields by reflection and asks TextMeshPro to rebuild its
 * lookups. The material and texture are kept in static fields so Dispose can destroy them later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;

namespace CyroTix;

/// <summary>Builds a DejaVu Sans font asset for Cyrillic characters.</summary>
internal static class CyrillicFont
{
    internal const string Alphabet = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя";

    private static Material material;
    private static Texture2D texture;

    /// <summary>
    /// Each call creates a new texture and material and overwrites the static references, so
    /// Dispose only destroys the most recent pair.
    /// </summary>
    internal static TMP_FontAsset Build()
    {
        var glyphs = new List<Glyph>();
        var characters = new List<TMP_Character>();
        FaceInfo face;
        using (Stream data = typeof(CyrillicFont).Assembly
            .GetManifestResourceStream("Grimdark.Cyrillic.Csv"))
        using (var reader = new StreamReader(data))
        {
            // The header row holds point size, ascent, descent and line height. Cap, mean, tab and
            // strikethrough lines are derived from the point size: for a point size of 32, capLine
            // is 23.68, meanLine 17.6, tabWidth 44.8 and strikethroughOffset 8.32.
            var first = reader.ReadLine().Split(',');
            float point = Number(first[0]);
            float ascent = Number(first[1]);
            float descent = Number(first[2]);
            face = new FaceInfo
            {
                familyName = "DejaVu Sans",
                styleName = "Regular",
                pointSize = (int)point,
                scale = 1f,
                lineHeight = Number(first[3]),
                ascentLine = ascent,
                capLine = point * .74f,
                meanLine = point * .55f,
                baseline = 0f,
                descentLine = -descent,
                tabWidth = point * 1.4f,
                superscriptSize = .5f,
                subscriptSize = .5f,
                underlineOffset = -2f,
                underlineThickness = 1.6f,
                strikethroughOffset = point * .26f
            };
            string row;
            while ((row = reader.ReadLine()) != null)
            {
                // Glyph rows hold the id, the atlas rect as x, y, width and height, then bearing
                // X, bearing Y and advance. The same id serves as both the glyph index and the
                // Unicode value of its character.
                var parts = row.Split(',');
                uint id = uint.Parse(parts[0], CultureInfo.InvariantCulture);
                var rect = new GlyphRect((int)Number(parts[1]), (int)Number(parts[2]), (int)Number(parts[3]), (int)Number(parts[4]));
                var glyph = new Glyph(id, new GlyphMetrics(
                    rect.width, rect.height, Number(parts[5]), Number(parts[6]), Number(parts[7])),
                    rect, 1f, 0);
                glyphs.Add(glyph);
                characters.Add(new TMP_Character(id, glyph));
            }
        }

        using (Stream image = typeof(CyrillicFont).Assembly.GetManifestResourceStream("Grimdark.Cyrillic.Png"))
        using (var buffer = new MemoryStream())
        {
            image.CopyTo(buffer);
            // The 2x2 size is a placeholder that LoadImage replaces with the PNG's real
            // dimensions. The final true creates the texture as linear data, which suits
            // distance-field values.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            if (!ImageConversion.LoadImage(texture, buffer.ToArray(), true))
                throw new InvalidDataException("Unable to decode the Cyrillic character atlas.");
        }

        texture.name = "Grimdark DejaVu Cyrillic";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        Shader shader = Shader.Find("TextMeshPro/Distance Field")
                        ?? TMP_Settings.defaultFontAsset?.material?.shader;
        if (!shader) throw new InvalidOperationException("TextMeshPro distance-field shader is unavailable.");
        material = new Material(shader) { mainTexture = texture };
        material.SetFloat("_TextureWidth", texture.width);
        material.SetFloat("_TextureHeight", texture.height);
        material.SetFloat("_GradientScale", 6f);
        material.SetFloat("_WeightNormal", 0f);
        material.SetFloat("_WeightBold", .25f);

        var asset = ScriptableObject.CreateInstance<TMP_FontAsset>();
        asset.name = "Grimdark Cyrillic";
        asset.material = material;
        asset.atlasTextures = new[] { texture };
        asset.atlasPopulationMode = AtlasPopulationMode.Static;
        asset.fallbackFontAssetTable = new List<TMP_FontAsset>();
        // The tables and atlas metrics live in non-public fields, so they are set by reflection.
        // ReadFontAssetDefinition must run after them so TextMeshPro builds its glyph and
        // character lookups from the filled tables.
        Set(asset, "m_Version", "1.1.0");
        Set(asset, "m_FaceInfo", face);
        Set(asset, "m_GlyphTable", glyphs);
        Set(asset, "m_CharacterTable", characters);
        Set(asset, "m_AtlasWidth", texture.width);
        Set(asset, "m_AtlasHeight", texture.height);
        Set(asset, "m_AtlasPadding", 5);
        asset.ReadFontAssetDefinition();
        return asset;
    }

    /// <summary>
    /// Invariant parsing keeps '.' as the decimal point whatever the machine's culture is.
    /// </summary>
    private static float Number(string value) => float.Parse(value, CultureInfo.InvariantCulture);

    private static void Set(TMP_FontAsset asset, string field, object value)
        => AccessTools.Field(typeof(TMP_FontAsset), field).SetValue(asset, value);

    internal static void Dispose()
    {
        if (material) UnityEngine.Object.Destroy(material);
        if (texture) UnityEngine.Object.Destroy(texture);
    }
}
