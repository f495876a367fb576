/*
 * Keeps the list of selectable colour lookup tables and owns the GPU 3D textures behind them.
 * Construction makes sure the folder exists and copies top-level .cube and .png files from the
 * older folder without overwriting anything. It then calls Reload, which destroys every current
 * texture, adds the None slot and five procedural looks, and loads each file in the folder. Cube
 * text is parsed into a red-fastest colour array, and an optional 1D shaper is composed into it by
 * trilinear sampling. PNGs are reordered from strip, Hald or tiled layouts into that same order.
 * Textures are destroyed on Reload and Dispose, so callers must not hold them across those calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TSCustomLut
{
    /// <summary>
    /// Owns every loaded LUT's Texture3D. Scans the configured LUT folder at
    /// startup for .cube files and PNG LUTs, and also exposes a set of
    /// built-in procedural LUTs so the player always has something to try.
    ///
    /// LUTs live under BepInEx/config/TSCustomLut/LUTs (legacy
    /// plugins/LUTs is copied over once if present).
    ///
    /// A .cube file contains either just a 3D table (N^3 RGB rows, red varies fastest)
    /// or a 1D input shaper table FOLLOWED BY a 3D table in the same file. The 1D
    /// shaper is baked into the 3D table at load time: for each output (r,g,b), map
    /// it through the shaper and then sample the 3D table at the resulting point.
    ///
    /// PNG LUTs are read as horizontal or vertical strips (256x16, 1024x32, 4096x64)
    /// or as 64x64 / 512x512 squares.
    /// </summary>
    internal sealed class LutLoader : IDisposable
    {
        /// <summary>
        /// Read-only view of the live list. Reload clears and refills it in place, so an entry
        /// obtained earlier may still point at a texture that has since been destroyed.
        /// </summary>
        public IReadOnlyList<LutEntry> Entries { get { return _entries; } }
        public string LutDirectory { get { return _lutDir; } }

        /// <summary>
        /// Folder that Reload scans and that migration copies into; EnsureDirectory creates it on
        /// demand.
        /// </summary>
        private readonly string _lutDir;
        /// <summary>
        /// Older folder copied from on each construction; null or empty turns migration off.
        /// </summary>
        private readonly string _legacyLutDir;
        /// <summary>
        /// Optional logger; every use checks for null, so the loader also works without one.
        /// </summary>
        private readonly ManualLogSource _log;
        /// <summary>
        /// After any Reload, index 0 holds the None entry with no texture, then the built-ins in
        /// fixed order, then file LUTs. FindByName falls back to index 0.
        /// </summary>
        private readonly List<LutEntry> _entries = new List<LutEntry>();

        public LutLoader(string configLutDir, string legacyPluginLutDir, ManualLogSource log)
        {
            _lutDir = configLutDir;
            _legacyLutDir = legacyPluginLutDir;
            _log = log;
            // The order matters: the folder must exist before files can be copied into it, and
            // migration runs before the first Reload so migrated files appear in the first scan.
            EnsureDirectory();
            MigrateLegacyLuts();
            Reload();
        }

        internal void EnsureDirectory()
        {
            // CreateDirectory also succeeds when the folder already exists. The README is written
            // only when absent, so user edits to it are kept. Any IO failure is only logged, so
            // the constructor and Reload carry on; Reload then stops after the built-ins if the
            // folder is still missing.
            try
            {
                Directory.CreateDirectory(_lutDir);
                string readme = Path.Combine(_lutDir, "README.txt");
                if (!File.Exists(readme))
                {
                    File.WriteAllText(readme,
                        "Drop custom 3D LUT files (.cube) or 2D LUT PNGs (256x16, 1024x32, 64x64, 512x512) here.\r\n" +
                        "This folder lives under BepInEx\\config\\TSCustomLut\\LUTs so your LUTs survive mod updates.\r\n" +
                        "Then press 'Reload' in the TSCustomLut menu (F4).\r\n");
                }
            }
            catch (Exception e)
            {
                if (_log != null) _log.LogWarning("Could not create LUTs directory: " + e.Message);
            }
        }

        private void MigrateLegacyLuts()
        {
            if (string.IsNullOrEmpty(_legacyLutDir)) return;
            // Comparing full paths without regard to case skips copying a folder onto itself when
            // both settings resolve to the same place, for example a relative and an absolute form
            // of one path.
            if (string.Equals(Path.GetFullPath(_legacyLutDir), Path.GetFullPath(_lutDir), StringComparison.OrdinalIgnoreCase)) return;
            if (!Directory.Exists(_legacyLutDir)) return;

            // A failing copy aborts the rest of this pass. Files already copied stay, and the next
            // construction copies the remaining ones because existing destinations are skipped.
            try
            {
                int copied = 0;
                string[] patterns = new[] { "*.cube", "*.png" };
                for (int p = 0; p < patterns.Length; p++)
                {
                    // Only top-level files are taken; subfolders are ignored, just as in Reload's
                    // scan.
                    string[] files = Directory.GetFiles(_legacyLutDir, patterns[p], SearchOption.TopDirectoryOnly);
                    for (int i = 0; i < files.Length; i++)
                    {
                        string fileName = Path.GetFileName(files[i]);
                        string dest = Path.Combine(_lutDir, fileName);
                        // Existing files in the new folder are never overwritten. A later run
                        // therefore copies only files that are new in the old folder or were
                        // deleted from the new one.
                        if (!File.Exists(dest))
                        {
                            File.Copy(files[i], dest, false);
                            copied++;
                        }
                    }
                }
                if (copied > 0 && _log != null)
                    _log.LogInfo(string.Format("Migrated {0} custom LUT file(s) from legacy plugins/LUTs to {1}.", copied, _lutDir));
            }
            catch (Exception e)
            {
                if (_log != null) _log.LogWarning("Could not migrate legacy LUTs: " + e.Message);
            }
        }

        public void Reload()
        {
            // Called again so that a folder removed while the game runs is recreated before the
            // scan.
            EnsureDirectory();
            // Every texture is destroyed and the list emptied, so the built-ins are rebuilt on
            // each Reload as well.
            ClearTextures();

            // Slot 0: identity / None.
            _entries.Add(new LutEntry { Name = "None", DisplayLabel = "None", IsBuiltIn = true, Size = 0, Texture = null });

            // Built-in LUTs. Each demonstrates a different kind of colour move so the
            // impact slider is immediately visible without fiddling with external files.
            AddBuiltIn("[Built-in] Dark Fantasy", BuildProceduralLut(16, (r, g, b) =>
            {
                // Desaturate slightly + lift blue in the shadows.
                float lum = r * 0.2126f + g * 0.7152f + b * 0.0722f;
                // Red and green move 15% and blue 10% toward the weighted sum lum before the gamma
                // and gain steps. For a black input lum is 0, so only the blue lift survives and
                // the result is (0, 0, 0.015).
                r = Mathf.Lerp(lum, r, 0.85f);
                g = Mathf.Lerp(lum, g, 0.85f);
                b = Mathf.Lerp(lum, b, 0.90f);
                r = Mathf.Pow(Mathf.Clamp01(r), 1.08f) * 1.02f;
                g = Mathf.Pow(Mathf.Clamp01(g), 1.10f) * 0.99f;
                // The lift adds the most at lum 0 and nothing at lum 1. Gains above 1 can
                // overshoot, which is why the result is clamped: b=1 gives 1.04, clamped to 1.
                b = Mathf.Pow(Mathf.Clamp01(b), 1.04f) * 1.04f + (0.015f * (1f - lum));
                return new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), 1f);
            }));

            AddBuiltIn("[Built-in] Warm Candlelight", BuildProceduralLut(16, (r, g, b) =>
            {
                // An exponent below 1 and a gain of 1.07 raise red, while an exponent above 1 and
                // a gain of 0.88 lower blue. Mid-grey 0.5 becomes about (0.558, 0.505, 0.405).
                r = Mathf.Clamp01(Mathf.Pow(r, 0.94f) * 1.07f);
                g = Mathf.Clamp01(Mathf.Pow(g, 1.00f) * 1.01f);
                b = Mathf.Clamp01(Mathf.Pow(b, 1.12f) * 0.88f);
                return new Color(r, g, b, 1f);
            }));

            AddBuiltIn("[Built-in] Cold North", BuildProceduralLut(16, (r, g, b) =>
            {
                float lum = r * 0.2126f + g * 0.7152f + b * 0.0722f;
                // Lerp weights below 1 pull each channel toward lum, red the most. White input has
                // lum 1 and yields red 0.91, green 0.99 and blue clamped from 1.09 to 1.
                r = Mathf.Clamp01(Mathf.Lerp(lum, r, 0.82f) * 0.91f);
                g = Mathf.Clamp01(Mathf.Lerp(lum, g, 0.88f) * 0.99f);
                b = Mathf.Clamp01(Mathf.Lerp(lum, b, 0.96f) * 1.09f + 0.02f * (1f - lum));
                return new Color(r, g, b, 1f);
            }));

            AddBuiltIn("[Built-in] Cinematic Teal & Orange", BuildProceduralLut(16, (r, g, b) =>
            {
                float lum = r * 0.2126f + g * 0.7152f + b * 0.0722f;
                // shadow falls from 1 at lum 0 to 0 at lum 0.625. hi rises from 0 at lum 0.35 to
                // 0.975 at lum 1. A mid-tone with lum 0.5 therefore gets shadow 0.2 and hi 0.225
                // together.
                float shadow = Mathf.Clamp01(1f - lum * 1.6f);
                float hi = Mathf.Clamp01((lum - 0.35f) * 1.5f);
                r = Mathf.Clamp01(r - 0.05f * shadow + 0.08f * hi);
                g = Mathf.Clamp01(g + 0.02f * shadow + 0.02f * hi);
                b = Mathf.Clamp01(b + 0.08f * shadow - 0.07f * hi);
                return new Color(r, g, b, 1f);
            }));

            AddBuiltIn("[Built-in] Noir", BuildProceduralLut(16, (r, g, b) =>
            {
                // These weights differ from the other built-ins. Contrast around 0.5 maps lum 0.9
                // to 1.0 and 0.1 to 0.0, and leaves 0.5 unchanged.
                float lum = r * 0.299f + g * 0.587f + b * 0.114f;
                lum = Mathf.Clamp01((lum - 0.5f) * 1.25f + 0.5f); // slight contrast bump
                return new Color(lum, lum, lum, 1f);
            }));

            // None and the built-ins are already in the list, so a missing folder still leaves six
            // entries.
            if (!Directory.Exists(_lutDir)) return;

            List<string> files = new List<string>();
            files.AddRange(Directory.GetFiles(_lutDir, "*.cube", SearchOption.TopDirectoryOnly));
            files.AddRange(Directory.GetFiles(_lutDir, "*.png", SearchOption.TopDirectoryOnly));
            // Sorting the combined list without regard to case fixes the load order, and with it
            // which duplicate keeps the plain name: Bleach.cube sorts before Bleach.png, so the
            // cube gets "Bleach".
            files.Sort(StringComparer.OrdinalIgnoreCase);

            HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Seeding with the built-in names means a file called None.cube becomes "None (.cube)"
            // rather than competing with the None slot in FindByName.
            for (int i = 0; i < _entries.Count; i++) usedNames.Add(_entries[i].Name);

            for (int i = 0; i < files.Count; i++)
            {
                string path = files[i];
                try
                {
                    string ext = Path.GetExtension(path).ToLowerInvariant();
                    string baseName = Path.GetFileNameWithoutExtension(path);
                    string name = baseName;
                    if (usedNames.Contains(name))
                    {
                        // Disambiguate files sharing a base name (e.g. Bleach.cube +
                        // Bleach.png in one folder) so the entries stay distinguishable.
                        name = baseName + " (" + ext + ")";
                        // ext keeps its dot. If the suffixed name is also taken, numbered forms
                        // starting at #2 are tried until one is free, for example "Bleach (.png
                        // #2)".
                        int suffixNumber = 2;
                        while (usedNames.Contains(name))
                            name = string.Format("{0} ({1} #{2})", baseName, ext, suffixNumber++);
                    }

                    int size;
                    Vector3 dmin = Vector3.zero;
                    Vector3 dmax = Vector3.one;
                    // Only the cube loader sets a domain. PNG LUTs keep the 0..1 defaults set just
                    // above.
                    Texture3D tex = ext == ".cube"
                        ? LoadCube(path, _log, out size, out dmin, out dmax)
                        : LoadPngLut(path, out size);
                    // A name is reserved only once its texture is accepted, so a file that fails
                    // to load takes no name.
                    if (tex != null && size > 1)
                    {
                        usedNames.Add(name);
                        // The label shows the edge length cubed, for example "Bleach  (33³)" for a
                        // 33-point cube.
                        _entries.Add(new LutEntry
                        {
                            Name = name,
                            DisplayLabel = string.Format("{0}  ({1}³)", name, size),
                            FilePath = path,
                            IsBuiltIn = false,
                            Size = size,
                            DomainMin = dmin,
                            DomainMax = dmax,
                            Texture = tex,
                        });
                        if (_log != null)
                            _log.LogInfo(string.Format("Loaded LUT '{0}' ({1}x{2}x{3}) from {4}", name, size, size, size, Path.GetFileName(path)));
                    }
                }
                catch (Exception e)
                {
                    // A bad file is only logged and the loop moves on. Entries are added only
                    // after loading completes, so a throwing file leaves no entry.
                    if (_log != null) _log.LogWarning("Failed to load LUT '" + Path.GetFileName(path) + "': " + e.Message);
                }
            }
        }

        public LutEntry FindByName(string name)
        {
            // Null, empty or unknown names fall back to None at index 0. Matching ignores case and
            // the first match wins. The list must not be empty, which holds after any Reload.
            if (string.IsNullOrEmpty(name)) return _entries[0];
            for (int i = 0; i < _entries.Count; i++)
                if (string.Equals(_entries[i].Name, name, StringComparison.OrdinalIgnoreCase))
                    return _entries[i];
            return _entries[0];
        }

        private void AddBuiltIn(string name, Texture3D tex)
        {
            // Size and label come from the texture width because built-ins are cubes. FilePath
            // stays unset for them.
            _entries.Add(new LutEntry
            {
                Name = name,
                DisplayLabel = string.Format("{0}  ({1}³)", name, tex.width),
                IsBuiltIn = true,
                Size = tex.width,
                Texture = tex,
            });
        }

        /// <summary>Build a 3D LUT procedurally from a per-channel color function.</summary>
        private static Texture3D BuildProceduralLut(int size, Func<float, float, float, Color> fn)
        {
            // Fills red fastest, then green, then blue. This matches .cube row order and the index
            // (b*size+g)*size+r that Sample3DTrilinear reads.
            Color[] pixels = new Color[size * size * size];
            // The grid hits 0 and 1 exactly: with size 16, inv is 1/15, so index 15 maps to 1.0.
            // size must therefore be at least 2.
            float inv = 1f / (size - 1);
            int idx = 0;
            for (int bi = 0; bi < size; bi++)
            {
                float b = bi * inv;
                for (int gi = 0; gi < size; gi++)
                {
                    float g = gi * inv;
                    for (int ri = 0; ri < size; ri++)
                    {
                        float r = ri * inv;
                        pixels[idx++] = fn(r, g, b);
                    }
                }
            }

            // RGBA32 stores 8 bits per channel in 0..1, which fits the clamped outputs of the
            // built-in functions.
            Texture3D tex = new Texture3D(size, size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 0;
            // HideAndDontSave keeps the texture out of scene saving and unloading, so it lives
            // until ClearTextures destroys it.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels(pixels);
            // No mipmaps are generated, and the second argument drops the CPU-side copy, so pixels
            // cannot be read back after this call.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Parses an Adobe/Resolve style .cube file.
        /// <para>
        /// Handles two styles of file:
        /// <list type="bullet">
        ///   <item>pure 3D .cube: just an N^3 table;</item>
        ///   <item>shaper+3D: a 1D shaper table followed by a 3D table.</item>
        /// </list>
        /// Header lines (LUT_1D_SIZE, LUT_3D_SIZE, DOMAIN_MIN/MAX, LUT_1D_INPUT_RANGE,
        /// LUT_3D_INPUT_RANGE) are read; anything else with three numbers is a data row.
        /// </para>
        /// <para>
        /// When a complete 1D shaper is present it is <b>baked</b> into the 3D table at
        /// load time (i.e. <c>LUT3D( shaper(r,g,b) )</c> is pre-evaluated per output
        /// texel).
        /// </para>
        /// </summary>
        private static Texture3D LoadCube(
            string path,
            ManualLogSource log,
            out int size,
            out Vector3 domainMin,
            out Vector3 domainMax)
        {
            size = 0;
            int shaperSize1D = 0;
            domainMin = Vector3.zero;
            domainMax = Vector3.one;

            // header* hold DOMAIN_MIN/MAX, inputRange* hold LUT_3D_INPUT_RANGE and shaperRange* hold
            // LUT_1D_INPUT_RANGE. Each flag records whether its header parsed, so the resolution
            // after reading can prefer one over another.
            Vector3 headerDomainMin = Vector3.zero, headerDomainMax = Vector3.one;
            bool hasHeaderDomain = false;
            Vector3 inputRangeMin = Vector3.zero, inputRangeMax = Vector3.one;
            bool hasInputRange = false;
            Vector3 shaperRangeMin = Vector3.zero, shaperRangeMax = Vector3.one;
            bool hasShaperRange = false;

            Color[] shaper1D = null;
            Color[] lut3D = null;
            // Write cursors for the two tables; data rows are routed by comparing them with each
            // table's length.
            int shaperPos = 0;
            int lutPos = 0;

            using (StreamReader reader = new StreamReader(path))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Everything from the first '#' on is dropped, so data rows may carry trailing
                    // comments.
                    int comment = line.IndexOf('#');
                    if (comment >= 0)
                        line = line.Substring(0, comment);
                    line = line.Trim();
                    if (line.Length == 0)
                        continue;

                    if (line.StartsWith("LUT_1D_SIZE", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        // Sizes from 2 to 65536 are accepted. Any other value leaves shaper1D
                        // null, so rows go to the 3D table, but shaperSize1D still keeps the
                        // parsed number, which later picks the 1D-only error message.
                        if (p.Length >= 2 && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out shaperSize1D) && shaperSize1D >= 2 && shaperSize1D <= 65536)
                        {
                            shaper1D = new Color[shaperSize1D];
                        }
                        continue;
                    }
                    if (line.StartsWith("LUT_3D_SIZE", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        // Sizes are capped at 128, that is at most 2,097,152 rows. An invalid
                        // value leaves lut3D null, which ends in an exception once reading is
                        // done.
                        if (p.Length >= 2 && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out size) && size >= 2 && size <= 128)
                        {
                            lut3D = new Color[size * size * size];
                        }
                        continue;
                    }

                    if (line.StartsWith("DOMAIN_MIN", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        float r0, g0, b0;
                        // All three numbers are required. Either header alone sets
                        // hasHeaderDomain, and the other bound keeps its default.
                        if (p.Length >= 4 && TryParseF(p[1], out r0) && TryParseF(p[2], out g0) && TryParseF(p[3], out b0))
                        {
                            headerDomainMin = new Vector3(r0, g0, b0);
                            hasHeaderDomain = true;
                        }
                        continue;
                    }
                    if (line.StartsWith("DOMAIN_MAX", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        float r0, g0, b0;
                        if (p.Length >= 4 && TryParseF(p[1], out r0) && TryParseF(p[2], out g0) && TryParseF(p[3], out b0))
                        {
                            headerDomainMax = new Vector3(r0, g0, b0);
                            hasHeaderDomain = true;
                        }
                        continue;
                    }
                    if (line.StartsWith("LUT_3D_INPUT_RANGE", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        float r0, r1;
                        // One min and max pair is copied to all three channels.
                        if (p.Length >= 3 && TryParseF(p[1], out r0) && TryParseF(p[2], out r1))
                        {
                            inputRangeMin = new Vector3(r0, r0, r0);
                            inputRangeMax = new Vector3(r1, r1, r1);
                            hasInputRange = true;
                        }
                        continue;
                    }
                    if (line.StartsWith("LUT_1D_INPUT_RANGE", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        float r0, r1;
                        if (p.Length >= 3 && TryParseF(p[1], out r0) && TryParseF(p[2], out r1))
                        {
                            shaperRangeMin = new Vector3(r0, r0, r0);
                            shaperRangeMax = new Vector3(r1, r1, r1);
                            hasShaperRange = true;
                        }
                        continue;
                    }

                    // Otherwise this is a data row.
                    string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    // Lines with fewer than three tokens, or whose first three tokens are not all
                    // numbers (such as TITLE or unknown keywords), are skipped. Tokens after the
                    // third are ignored.
                    if (parts.Length < 3)
                        continue;
                    float rr, gg, bb;
                    if (!TryParseF(parts[0], out rr) || !TryParseF(parts[1], out gg) || !TryParseF(parts[2], out bb))
                        continue;

                    // Rows fill the shaper first until it is full, then the 3D table. Rows read
                    // before any size header, and rows beyond both tables' capacity, are
                    // discarded, so shaper rows must come before 3D rows.
                    if (shaper1D != null && shaperPos < shaper1D.Length)
                    {
                        shaper1D[shaperPos++] = new Color(rr, gg, bb, 1f);
                    }
                    else if (lut3D != null && lutPos < lut3D.Length)
                    {
                        lut3D[lutPos++] = new Color(rr, gg, bb, 1f);
                    }
                }
            }

            // A file with only LUT_1D_SIZE gets the 1D message; one without a usable 3D size gets
            // the header message.
            if (lut3D == null || size < 2)
            {
                if (shaperSize1D > 0)
                    throw new InvalidDataException("1D .cube LUTs without a 3D table are not supported.");
                throw new InvalidDataException("Missing or invalid LUT_3D_SIZE header.");
            }
            // A short table is rejected with counts; for example a 33-point cube holding 35000
            // rows reports read=35000/35937.
            if (lutPos < lut3D.Length)
                throw new InvalidDataException(string.Format("Incomplete .cube LUT (size={0}, read={1}/{2}).", size, lutPos, lut3D.Length));

            // Baking happens only when the shaper got every row. The baked grid is indexed by
            // normalized shaper input, so the returned domain describes the shaper's input range
            // rather than the 3D table's.
            if (shaper1D != null && shaperPos == shaper1D.Length)
            {
                // The 3D table's input domain: LUT_3D_INPUT_RANGE if given, otherwise
                // DOMAIN_{MIN,MAX} when a 1D input range was given, otherwise [0,1].
                Vector3 tableDomainMin = hasInputRange ? inputRangeMin : (hasShaperRange ? headerDomainMin : Vector3.zero);
                Vector3 tableDomainMax = hasInputRange ? inputRangeMax : (hasShaperRange ? headerDomainMax : Vector3.one);
                lut3D = BakeShaperInto3DLut(shaper1D, lut3D, size, tableDomainMin, tableDomainMax);
                if (hasShaperRange)
                {
                    domainMin = shaperRangeMin;
                    domainMax = shaperRangeMax;
                }
                else if (hasHeaderDomain)
                {
                    domainMin = headerDomainMin;
                    domainMax = headerDomainMax;
                }
                else
                {
                    domainMin = Vector3.zero;
                    domainMax = Vector3.one;
                }
                if (log != null)
                    log.LogInfo(string.Format(
                        "Baked {0}-entry 1D shaper into {1}³ 3D LUT '{2}'.",
                        shaperPos, size, Path.GetFileName(path)));
            }
            else
            {
                // No baking needed: the 3D input range wins over DOMAIN_{MIN,MAX}.
                domainMin = hasInputRange ? inputRangeMin : headerDomainMin;
                domainMax = hasInputRange ? inputRangeMax : headerDomainMax;
            }

            // RGBAHalf keeps values outside 0..1 and finer steps than 8 bits, which parsed cube
            // data may contain. The RGBA32 fallback stores 0..1 at 8 bits.
            TextureFormat format = SystemInfo.SupportsTextureFormat(TextureFormat.RGBAHalf)
                ? TextureFormat.RGBAHalf
                : TextureFormat.RGBA32;
            Texture3D tex = new Texture3D(size, size, size, format, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 0;
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels(lut3D);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Pre-composes a 1D shaper table with a 3D LUT table into a single 3D table.
        /// </summary>
        private static Color[] BakeShaperInto3DLut(
            Color[] shaper1D,
            Color[] lut3D,
            int size,
            Vector3 domMin3D,
            Vector3 domMax3D)
        {
            // Same grid size as the 3D table. Each texel at (ri, gi, bi) becomes the 3D table
            // sampled at the shaper outputs for ri/(size-1), gi/(size-1) and bi/(size-1), each
            // rescaled into the table's domain.
            Color[] baked = new Color[size * size * size];
            float scale = 1f / (size - 1);
            int idx = 0;
            for (int bi = 0; bi < size; bi++)
            {
                // The blue and green shaper values depend only on their own loop index, so they
                // are computed once per loop level; only red is sampled for every texel.
                float shaperB = SampleShaperChannel(shaper1D, bi * scale, 2);
                // InverseLerp maps the shaper output into the 3D table's domain. Domain 0..2 and
                // shaper value 1.0 give u=0.5, and values outside the domain clamp to the table's
                // edge.
                float uB = Mathf.Clamp01(Mathf.InverseLerp(domMin3D.z, domMax3D.z, shaperB));
                for (int gi = 0; gi < size; gi++)
                {
                    float shaperG = SampleShaperChannel(shaper1D, gi * scale, 1);
                    float uG = Mathf.Clamp01(Mathf.InverseLerp(domMin3D.y, domMax3D.y, shaperG));
                    for (int ri = 0; ri < size; ri++)
                    {
                        float shaperR = SampleShaperChannel(shaper1D, ri * scale, 0);
                        float uR = Mathf.Clamp01(Mathf.InverseLerp(domMin3D.x, domMax3D.x, shaperR));
                        baked[idx++] = Sample3DTrilinear(lut3D, size, uR, uG, uB);
                    }
                }
            }
            return baked;
        }

        /// <summary>
        /// Evaluates one channel of a 1D shaper table at a normalized [0,1] input,
        /// using linear interpolation between the shaper table's entries.
        /// </summary>
        private static float SampleShaperChannel(
            Color[] shaper,
            float t,
            int ch)
        {
            // A 5-entry shaper at t=0.3 gives f=1.2, so entries 1 and 2 are blended with weight
            // 0.2. At t=1, f=4 and i1 is clamped to 4, so the last entry comes back unchanged.
            float f = Mathf.Clamp01(t) * (shaper.Length - 1);
            int i0 = Mathf.Min(shaper.Length - 1, (int)f);
            int i1 = Mathf.Min(shaper.Length - 1, i0 + 1);
            float frac = f - i0;
            // ch 0 reads red, 1 reads green and any other value reads blue.
            float v0 = (ch == 0 ? shaper[i0].r : (ch == 1 ? shaper[i0].g : shaper[i0].b));
            float v1 = (ch == 0 ? shaper[i1].r : (ch == 1 ? shaper[i1].g : shaper[i1].b));
            return Mathf.Lerp(v0, v1, frac);
        }

        /// <summary>
        /// Trilinear sample of a 3D LUT table at a single (r,g,b) point. Used by
        /// the 1D-shaper baker.
        /// </summary>
        private static Color Sample3DTrilinear(Color[] lut, int size, float r, float g, float b)
        {
            // Inputs are clamped, so coordinates outside 0..1 read the border texels.
            float fx = Mathf.Clamp01(r) * (size - 1);
            float fy = Mathf.Clamp01(g) * (size - 1);
            float fz = Mathf.Clamp01(b) * (size - 1);
            int x0 = (int)fx;
            int y0 = (int)fy;
            int z0 = (int)fz;
            // The upper neighbour is clamped, so a coordinate of 1.0 (fx = size-1) reads the last
            // texel twice with weight 0 instead of indexing past the end.
            int x1 = Mathf.Min(size - 1, x0 + 1);
            int y1 = Mathf.Min(size - 1, y0 + 1);
            int z1 = Mathf.Min(size - 1, z0 + 1);
            float tx = fx - x0;
            float ty = fy - y0;
            float tz = fz - z0;

            // The index (z*size+y)*size+x matches the red-fastest layout. With size 33, x=1, y=2
            // and z=3 it gives (99+2)*33+1 = 3334.
            Color c000 = lut[(z0 * size + y0) * size + x0];
            Color c100 = lut[(z0 * size + y0) * size + x1];
            Color c010 = lut[(z0 * size + y1) * size + x0];
            Color c110 = lut[(z0 * size + y1) * size + x1];
            Color c001 = lut[(z1 * size + y0) * size + x0];
            Color c101 = lut[(z1 * size + y0) * size + x1];
            Color c011 = lut[(z1 * size + y1) * size + x0];
            Color c111 = lut[(z1 * size + y1) * size + x1];

            // Corners are blended along red first, then green, then blue; each pair passed here
            // differs only in x.
            Color c00 = Color.Lerp(c000, c100, tx);
            Color c10 = Color.Lerp(c010, c110, tx);
            Color c01 = Color.Lerp(c001, c101, tx);
            Color c11 = Color.Lerp(c011, c111, tx);
            Color c0 = Color.Lerp(c00, c10, ty);
            Color c1 = Color.Lerp(c01, c11, ty);
            return Color.Lerp(c0, c1, tz);
        }

        private static Texture3D LoadPngLut(string path, out int size)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // The 2x2 size is replaced by LoadImage. The last argument marks the data as linear,
            // so pixel values are taken as stored.
            Texture2D tex2d = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            try
            {
                // Passing false keeps the texture readable, which GetPixels below needs.
                if (!tex2d.LoadImage(bytes, false))
                    throw new InvalidDataException("PNG decode failed.");

                int w = tex2d.width;
                int h = tex2d.height;
                // GetPixels starts at the bottom row, which is why every layout below flips the
                // row index to read from the top of the image.
                Color[] src = tex2d.GetPixels();

                Color[] dst;
                // Horizontal strip layout: H=size, W=size*size (size slices side by side).
                if (w == h * h && h >= 2 && h <= 64)
                {
                    // For example 256x16: h=16 and w=256=16*16, so size is 16 and slice b starts
                    // at column b*16. 1024x32 and 4096x64 work the same way, and h is capped at
                    // 64.
                    size = h;
                    dst = new Color[size * size * size];
                    for (int b = 0; b < size; b++)
                    {
                        int sliceStart = b * size; // column offset of this slice (bottom-left origin)
                        for (int y = 0; y < size; y++)
                        {
                            // Row y is counted from the top of the image.
                            int rowIdx = (size - 1 - y) * w + sliceStart;
                            // The destination order puts x (red) fastest, then y (green), then
                            // slice b (blue), matching .cube order.
                            int dstBase = (b * size + y) * size;
                            for (int x = 0; x < size; x++)
                            {
                                dst[dstBase + x] = src[rowIdx + x];
                            }
                        }
                    }
                }
                // Vertical strip layout: W=size, H=size*size (size slices stacked on Y).
                else if (h == w * w && w >= 2 && w <= 64)
                {
                    // For example 16x256: slice b occupies image rows b*16 to b*16+15, counted
                    // from the top.
                    size = w;
                    dst = new Color[size * size * size];
                    for (int b = 0; b < size; b++)
                    {
                        int sliceStart = b * size;
                        for (int y = 0; y < size; y++)
                        {
                            int rowIdx = (h - 1 - (sliceStart + y)) * w;
                            int dstBase = (b * size + y) * size;
                            for (int x = 0; x < size; x++)
                            {
                                dst[dstBase + x] = src[rowIdx + x];
                            }
                        }
                    }
                }
                else
                {
                    // Square layouts: level=L => L^2 x L^2 cells, total texture L^3 x L^3.
                    // Compare neighbouring rows to pick the correct reconstruction order.
                    if (w == h && (w == 64 || w == 512))
                    {
                        // 64x64 gives level 4 and size 16 (4096 pixels = 16³); 512x512 gives level
                        // 8 and size 64 (262,144 = 64³).
                        int level = w == 64 ? 4 : 8;
                        size = level * level;
                        dst = new Color[size * size * size];
                        // The tiled reading is used whenever the detector does not report a
                        // classic Hald image.
                        if (DetectClassicHaldClut(src, w, h, level))
                        {
                            // Classic Hald: flip rows, then interpret as size^3 cube directly.
                            int d = 0;
                            // Copying the flipped rows in order treats the image, read from the
                            // top, as one flat red-fastest list in which every size consecutive
                            // pixels form one green row.
                            for (int y = 0; y < h; y++)
                            {
                                int srcRow = (h - 1 - y) * w;
                                for (int x = 0; x < w; x++)
                                    dst[d++] = src[srcRow + x];
                            }
                        }
                        else
                        {
                            // Tiled packing: each tile b holds one 2D slice indexed by b.
                            for (int b = 0; b < size; b++)
                            {
                                // The tile grid is level tiles wide. In a 64x64 image, tile 5 has
                                // xOff=16 and yOff=16 (second column, second row). The tile index
                                // fills the slowest destination position and the columns within a
                                // tile fill the fastest.
                                int xOff = (b % level) * size;
                                int yOff = (b / level) * size;
                                for (int y = 0; y < size; y++)
                                {
                                    int rowIdx = (h - 1 - (yOff + y)) * w + xOff;
                                    int dstBase = (b * size + y) * size;
                                    for (int x = 0; x < size; x++)
                                        dst[dstBase + x] = src[rowIdx + x];
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new InvalidDataException(string.Format(
                            "Unsupported 2D LUT dimensions {0}x{1} (supported: 256x16, 1024x32, 4096x64 strips or 64x64 / 512x512 square LUTs).",
                            w, h));
                    }
                }

                // RGBA32 is enough here because PNG pixels carry 8 bits per channel.
                Texture3D tex = new Texture3D(size, size, size, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.anisoLevel = 0;
                tex.hideFlags = HideFlags.HideAndDontSave;
                tex.SetPixels(dst);
                tex.Apply(false, true);
                return tex;
            }
            finally
            {
                // The temporary 2D texture is destroyed even when decoding or the layout checks
                // throw.
                Object.Destroy(tex2d);
            }
        }

        /// <summary>
        /// Distinguishes classic Hald CLUTs from the tiled layout in a square PNG.
        /// Classic: the jump across a strip boundary is much larger than the
        /// differences between rows inside a strip and near the end of the image.
        /// </summary>
        private static bool DetectClassicHaldClut(Color[] src, int w, int h, int level)
        {
            // Rows are counted from the top: row0, row1 and row2 are rows level-2, level-1 and
            // level, and rowN0 and rowN1 are rows area-1 and area. For a 64x64 image these are
            // rows 2, 3, 4 and 15, 16.
            int area = level * level;
            int row0 = (h - 1 - (level - 2)) * w;
            int row1 = (h - 1 - (level - 1)) * w;
            int row2 = (h - 1 - level) * w;
            int rowN0 = (h - 1 - (area - 1)) * w;
            int rowN1 = (h - 1 - area) * w;
            float sameStrip = 0f;
            float boundary = 0f;
            float tailDelta = 0f;
            // Samples about 32 columns: step 2 for 64 wide, 16 for 512 wide.
            int step = Mathf.Max(1, w / 32);

            for (int x = 0; x < w; x += step)
            {
                Color a0 = src[row0 + x];
                Color a1 = src[row1 + x];
                Color a2 = src[row2 + x];
                Color n0 = src[rowN0 + x];
                Color n1 = src[rowN1 + x];
                sameStrip += Mathf.Abs(a1.r - a0.r) + Mathf.Abs(a1.g - a0.g) + Mathf.Abs(a1.b - a0.b);
                boundary += Mathf.Abs(a2.r - a1.r) + Mathf.Abs(a2.g - a1.g) + Mathf.Abs(a2.b - a1.b);
                tailDelta += Mathf.Abs(n1.r - n0.r) + Mathf.Abs(n1.g - n0.g) + Mathf.Abs(n1.b - n0.b);
            }

            // Classic Hald: small changes within the strip, much larger jump at the boundary.
            return boundary > sameStrip * 2.5f + 0.5f && boundary > tailDelta * 0.5f;
        }

        private static bool TryParseF(string s, out float value)
        {
            // Invariant culture lets "0.5" parse in every locale. NumberStyles.Float allows
            // exponents such as "1e-3" but no thousands separators, so "0,5" fails.
            if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                // NaN and infinities are rejected so they never reach the tables or domain
                // headers.
                if (!float.IsNaN(value) && !float.IsInfinity(value))
                    return true;
            }
            value = 0f;
            return false;
        }

        private void ClearTextures()
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                // The None entry has a null texture and is skipped.
                if (_entries[i].Texture != null)
                    Object.Destroy(_entries[i].Texture);
            }
            _entries.Clear();
        }

        public void Dispose()
        {
            // Entries stays empty afterwards until Reload is called again.
            ClearTextures();
        }
    }
}
