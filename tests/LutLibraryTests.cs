/*
 * Checks how the LUT library is built from .cube and PNG files: built-ins come first, each good
 * file follows under a unique name, bad files are logged and skipped, and files the new folder
 * lacks are copied from a legacy one. Write and WritePng put files into LutDir, Loader builds a
 * LutLoader over LutDir and Legacy that loads and migrates on construction, and CubeColor and
 * Identity produce the exact values the texel assertions compare against.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using StbImageWriteSharp;
using UnityEngine;
using Xunit;

namespace TSCustomLut.Tests
{
    public sealed class LutLibraryTests : HostTest
    {
        /// <summary>
        /// Built-in names in list order, None first.
        /// </summary>
        private static readonly string[] BuiltIns =
        {
            "None", "[Built-in] Dark Fantasy", "[Built-in] Warm Candlelight", "[Built-in] Cold North",
            "[Built-in] Cinematic Teal & Orange", "[Built-in] Noir",
        };

        private string Legacy => Path.Combine(Game, "legacy", "LUTs");

        [Fact]
        public void TheLibraryListsBuiltInsAndEveryGoodLutFileAndSkipsBadOnes()
        {
            Write("Film.cube", "LUT_3D_SIZE 2\n" + Identity(2));
            Write("Shaped.cube", "LUT_1D_SIZE 3\n0 0 0\n0.25 0.25 0.25\n1 1 1\nLUT_3D_SIZE 2\n" + Identity(2));
            // A 4 by 2 strip of two 2 by 2 slices: red is x within a slice, green is y, blue is
            // which slice.
            WritePng("Strip.png", 4, 2, (x, y) => (x % 2, y, x / 2), 2);
            // Declares 8 rows but gives one, logged below as read=1/8.
            Write("Broken.cube", "LUT_3D_SIZE 2\n0 0 0\n");

            LoadPlugin();
            Tap(KeyCode.F4);

            Assert.Contains("Loaded LUT 'Film' (2x2x2) from Film.cube", Log);
            Assert.Contains("Baked 3-entry 1D shaper into 2³ 3D LUT 'Shaped.cube'.", Log);
            Assert.Contains("Loaded LUT 'Strip' (2x2x2) from Strip.png", Log);
            Assert.Contains("[Warning:TSCustomLut] Failed to load LUT 'Broken.cube': Incomplete .cube LUT (size=2, read=1/8).", Log);
            // List items show the name, two spaces and the cube size.
            Assert.NotNull(Engine.Find("[Built-in] Noir  (16³)"));
            Assert.NotNull(Engine.Find("Film  (2³)"));
            Assert.Null(Engine.Find("Broken  (2³)"));
        }

        [Fact]
        public void CubeFilesAreParsedWithTheirHeadersAndShaperOrRejected()
        {
            // Comments, a title, domain lines, a stray two-value line and a trailing comment on
            // the white row must not stop the load; texel 7, the last, is (1, 1, 1).
            Write("Commented.cube", "# a comment\nTITLE \"Look\"\nLUT_3D_SIZE 2\nDOMAIN_MIN 0 0 0\nDOMAIN_MAX 2 2 2\n1 2\n"
                + Identity(2).Replace("\n1 1 1\n", "\n1 1 1 # white\n"));
            // LUT_3D_INPUT_RANGE sets both bounds to -1 and 4, overriding the earlier DOMAIN_MAX
            // of 2.
            Write("Ranged.cube", "DOMAIN_MAX 2 2 2\nLUT_3D_INPUT_RANGE -1 4\nLUT_3D_SIZE 2\n" + Identity(2));
            Write("Shaped.cube", "LUT_1D_SIZE 3\n0 0 0\n0.25 0.25 0.25\n1 1 1\nLUT_3D_SIZE 3\n" + Identity(3));
            // Sized 3 but holding a size-2 table: 8 of 27 rows.
            Write("Short.cube", "LUT_3D_SIZE 3\n" + Identity(2));
            Write("OneD.cube", "LUT_1D_SIZE 2\n0 0 0\n1 1 1\n");
            Write("NoSize.cube", "0 0 0\n1 1 1\n");
            LutLoader loader = Loader();

            LutEntry commented = loader.FindByName("Commented");
            Assert.Equal(new Color(1f, 1f, 1f, 1f), commented.Texture.GetPixels()[7]);
            Assert.Equal(new Vector3(2f, 2f, 2f), commented.DomainMax);
            LutEntry ranged = loader.FindByName("Ranged");
            Assert.Equal((new Vector3(-1f, -1f, -1f), new Vector3(4f, 4f, 4f)), (ranged.DomainMin, ranged.DomainMax));
            // The shaper maps the grid's 0.5 to 0.25, where the identity table gives 0.25.
            Assert.Equal(0.25f, loader.FindByName("Shaped").Texture.GetPixels()[1].r, 4);
            Assert.Contains("Failed to load LUT 'Short.cube': Incomplete .cube LUT (size=3, read=8/27).", Log);
            Assert.Contains("Failed to load LUT 'OneD.cube': 1D .cube LUTs without a 3D table are not supported.", Log);
            Assert.Contains("Failed to load LUT 'NoSize.cube': Missing or invalid LUT_3D_SIZE header.", Log);
            // Commented, Ranged and Shaped load; Short, OneD and NoSize do not.
            Assert.Equal(BuiltIns.Length + 3, loader.Entries.Count);
        }

        [Fact]
        public void EachPngLayoutGivesTheTexelsInCubeOrder()
        {
            WritePng("Horizontal.png", 16, 4, (x, y) => (x % 4, y, x / 4), 4);
            WritePng("Vertical.png", 4, 16, (x, y) => (x, y % 4, y / 4), 4);
            // The pixel index y * 64 + x runs through all 4096 = 16³ texels, red fastest.
            WritePng("Hald.png", 64, 64, (x, y) => ((y * 64 + x) % 16, (y * 64 + x) / 16 % 16, (y * 64 + x) / 256), 16);
            // A 4 by 4 grid of 16 by 16 slices, blue counting tiles left to right, then top to
            // bottom.
            WritePng("Tiled.png", 64, 64, (x, y) => (x % 16, y % 16, y / 16 * 4 + x / 16), 16);
            WritePng("Odd.png", 10, 10, (x, y) => (0, 0, 0), 2);
            LutLoader loader = Loader();

            foreach ((string name, int size) in new[] { ("Horizontal", 4), ("Vertical", 4), ("Hald", 16), ("Tiled", 16) })
            {
                Color[] texels = loader.FindByName(name).Texture.GetPixels();
                Assert.Equal(size * size * size, texels.Length);
                for (int i = 0; i < texels.Length; i++)
                {
                    // Texel i has red i % size, green (i / size) % size and blue i / size², so red
                    // varies fastest.
                    Assert.Equal(CubeColor(i % size, i / size % size, i / (size * size), size), texels[i]);
                }
            }

            Assert.Contains("Failed to load LUT 'Odd.png': Unsupported 2D LUT dimensions 10x10", Log);
        }

        [Fact]
        public void ClashingNamesGetSuffixes()
        {
            Write("Bleach.cube", "LUT_3D_SIZE 2\n" + Identity(2));
            WritePng("Bleach.png", 4, 2, (x, y) => (x % 2, y, x / 2), 2);
            Write("None.cube", "LUT_3D_SIZE 2\n" + Identity(2));

            string[] names = Loader().Entries.Select(e => e.Name).ToArray();

            // Bleach.cube keeps the plain name, the PNG of that name gets its extension, and a
            // file clashing with the built-in None is suffixed too.
            Assert.Equal(BuiltIns.Concat(new[] { "Bleach", "Bleach (.png)", "None (.cube)" }), names);
        }

        [Fact]
        public void MigrationCopiesOnlyLegacyFilesTheNewFolderLacks()
        {
            Directory.CreateDirectory(Legacy);
            File.WriteAllText(Path.Combine(Legacy, "Old.cube"), "LUT_3D_SIZE 2\n" + Identity(2));
            // Kept.cube already exists in LutDir, so this legacy copy must not overwrite it;
            // notes.txt is not a LUT, leaving a count of 1.
            File.WriteAllText(Path.Combine(Legacy, "Kept.cube"), "legacy");
            File.WriteAllText(Path.Combine(Legacy, "notes.txt"), "not a LUT");
            Write("Kept.cube", "LUT_3D_SIZE 2\n" + Identity(2));

            Loader();

            Assert.Equal("LUT_3D_SIZE 2\n" + Identity(2), File.ReadAllText(Path.Combine(LutDir, "Old.cube")));
            Assert.Equal("LUT_3D_SIZE 2\n" + Identity(2), File.ReadAllText(Path.Combine(LutDir, "Kept.cube")));
            Assert.False(File.Exists(Path.Combine(LutDir, "notes.txt")));
            Assert.Contains("Migrated 1 custom LUT file(s) from legacy plugins/LUTs to " + LutDir + ".", Log);
        }

        [Fact]
        public void ReloadRebuildsTheListInOrderAndLookupFallsBackToNone()
        {
            LutLoader loader = Loader();
            // Lookup ignores case.
            Texture3D noir = loader.FindByName("[built-in] NOIR").Texture;
            Write("B.cube", "LUT_3D_SIZE 2\n" + Identity(2));
            Write("a.cube", "LUT_3D_SIZE 2\n" + Identity(2));

            loader.Reload();

            // Custom names sort without regard to case, so a precedes B.
            Assert.Equal(BuiltIns.Concat(new[] { "a", "B" }), loader.Entries.Select(e => e.Name));
            // Unity's == reports a destroyed object as null, so this shows Reload freed the old
            // built-in texture.
            Assert.True(noir == null);
            Assert.Equal("None", loader.FindByName("missing").Name);
            Assert.Equal("None", loader.FindByName(null).Name);
        }

        /// <summary>
        /// Constructing the loader loads the library at once; the migration test relies on
        /// construction alone.
        /// </summary>
        private LutLoader Loader() => new LutLoader(LutDir, Legacy, new ManualLogSource("TSCustomLut"));

        private void Write(string file, string text)
        {
            Directory.CreateDirectory(LutDir);
            File.WriteAllText(Path.Combine(LutDir, file), text);
        }

        /// <summary>Writes a PNG whose pixel at (x, y from the top) holds the cube colour at the indices given.</summary>
        private void WritePng(string file, int w, int h, Func<int, int, (int r, int g, int b)> at, int size)
        {
            // Four bytes per pixel, rows from the top, alpha always opaque.
            var data = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    (int r, int g, int b) = at(x, y);
                    Color c = CubeColor(r, g, b, size);
                    int i = (y * w + x) * 4;
                    (data[i], data[i + 1], data[i + 2], data[i + 3]) = ((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), 255);
                }
            }

            Directory.CreateDirectory(LutDir);
            using (FileStream stream = File.Create(Path.Combine(LutDir, file)))
            {
                new ImageWriter().WritePng(data, w, h, ColorComponents.RedGreenBlueAlpha, stream);
            }
        }

        /// <summary>
        /// Steps by the integer 255 / (size - 1), so each value is a whole number of 255ths and
        /// survives 8-bit PNG storage exactly: size 16 gives steps of 17, so index 3 is 51/255.
        /// </summary>
        private static Color CubeColor(int r, int g, int b, int size) =>
            new Color(r * (255 / (size - 1)) / 255f, g * (255 / (size - 1)) / 255f, b * (255 / (size - 1)) / 255f, 1f);

        /// <summary>An identity table of the given size in .cube row order (red fastest).</summary>
        private static string Identity(int size)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < size * size * size; i++)
            {
                // Invariant culture keeps a dot as the decimal point; for size 3 the second row is
                // 0.5 0 0.
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2}\n",
                    (i % size) / (size - 1f), (i / size % size) / (size - 1f), (i / (size * size)) / (size - 1f));
            }

            return sb.ToString();
        }
    }
}
