/*
 * Builds and caches a warm-toned IMGUI skin with a set of derived styles, and supplies one uniform
 * scale for Hearthfolk windows. Get clones the current GUI.skin and, for languages that need it,
 * swaps in an OS font. It then restyles the window, label, button, box and scrollbar, and derives
 * the named styles from that label and button. The cache is tied to the localization revision, and
 * every style accessor calls Get first, so a language change yields rebuilt styles. Draw code
 * brackets its windows with BeginScaled and EndScaled and lays them out in ViewWidth by ViewHeight
 * coordinates.
 */
using UnityEngine;

namespace Hearthfolk
{
    // The shared look for the Hearthfolk panels - parchment text, gold titles, warm
    // browns - replacing the plain default GUI.
    // The skin is cloned from the current GUI skin, which carries the active
    // language's font, so our styles keep Latin/Cyrillic/Asian glyphs.
    internal static class HfGuiSkin
    {
        // Rebuilt whenever the language changes (these styles bake that
        // language's font in).
        private static int _builtRevision = -1;

        // A tiny fixed palette - no attempt to track the game's theme.
        private static readonly Color Parchment = new Color(0.85f, 0.77f, 0.60f);
        /// <summary>
        /// Gold is used for window titles, button hover and active text, and the title styles built
        /// in Get.
        /// </summary>
        private static readonly Color Gold = new Color(1.00f, 0.85f, 0.45f);
        private static readonly Color PanelBg = new Color(0.11f, 0.085f, 0.06f, 0.96f);
        private static readonly Color RowBg = new Color(0.19f, 0.15f, 0.10f, 0.92f);
        private static readonly Color ButtonBg = new Color(0.28f, 0.21f, 0.13f);
        private static readonly Color ButtonHover = new Color(0.38f, 0.29f, 0.17f);
        private static readonly Color ButtonActive = new Color(0.48f, 0.37f, 0.20f);

        // -------- UiScale: pixel readability scaling -----------------------
        // Screen pixels are physically fixed, so a higher-resolution display
        // physically shrinks IMGUI text. Scale compensates: all Hearthfolk
        // windows are laid out in "view" coordinates (Screen size divided by
        // Scale) and wrapped in BeginScaled/EndScaled - a GUI matrix scale
        // enlarges both the text and the mouse input, so no hit regions need
        // converting.

        private const float MinScale = 0.75f;
        /// <summary>
        /// Scale is clamped to this range, so a configured 4.0 becomes 2.5 and 0.5 becomes 0.75.
        /// The view is then never larger than 133% or smaller than 40% of the screen.
        /// </summary>
        private const float MaxScale = 2.50f;

        internal static float Scale
        {
            // This is read on every access, so a config change takes effect on the next draw. A
            // null config entry gives 1.0, which means no scaling.
            get { return Mathf.Clamp(HfConfig.UiScale != null ? HfConfig.UiScale.Value : 1.0f, MinScale, MaxScale); }
        }

        // The size of the scaled "view" in unscaled screen pixels - windows are
        // laid out in this coordinate space.
        internal static float ViewWidth { get { return Screen.width / Scale; } }
        /// <summary>
        /// Example: a 2560x1440 screen at Scale 2 gives a 1280x720 view, and a window placed at the
        /// view's right edge lands on the screen's right edge once the matrix scales it.
        /// </summary>
        internal static float ViewHeight { get { return Screen.height / Scale; } }

        /// <summary>
        /// Only one matrix is saved, so BeginScaled/EndScaled pairs must not nest. An inner
        /// BeginScaled would overwrite the outer pair's saved matrix.
        /// </summary>
        private static Matrix4x4 _unscaledMatrix;

        // From here until EndScaled: GUI coordinates are `Scale` times
        // view coordinates. Captures the current matrix for EndScaled.
        internal static void BeginScaled()
        {
            // The matrix is captured before it is overwritten, so EndScaled restores whatever was
            // active, not just identity.
            _unscaledMatrix = GUI.matrix;
            float s = Scale;
            // The new matrix replaces the previous one instead of multiplying it, so any
            // translation or scale already on GUI.matrix is dropped inside the block. Z stays 1.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
        }

        // Restores the matrix captured by BeginScaled.
        internal static void EndScaled()
        {
            // Call this in the same OnGUI pass after BeginScaled. Without it, later IMGUI drawing
            // stays scaled.
            GUI.matrix = _unscaledMatrix;
        }

        /// <summary>
        /// The skin and the styles below are built together in Get and stay null until its first
        /// call. Read them only through Get or the accessor properties.
        /// </summary>
        private static UnityEngine.GUISkin _skin;
        private static UnityEngine.GUIStyle _sectionTitle;
        private static UnityEngine.GUIStyle _cardTitle;
        private static UnityEngine.GUIStyle _mutedLabel;
        private static UnityEngine.GUIStyle _cardButton;
        private static UnityEngine.GUIStyle _tabButton;
        private static UnityEngine.GUIStyle _selectedButton;
        private static UnityEngine.GUIStyle _dangerButton;
        private static UnityEngine.GUIStyle _centeredSmall;

        /// <summary>
        /// Returns the cached skin unless it is missing or was built for an older localization
        /// revision. A rebuild clones GUI.skin, which Unity only exposes meaningfully inside OnGUI.
        /// </summary>
        internal static UnityEngine.GUISkin Get()
        {
            if (_skin != null && _builtRevision == HearthfolkLocalization.Revision)
                return _skin;
            _builtRevision = HearthfolkLocalization.Revision;

            // The clone inherits the current skin's font and every style not overridden below.
            // HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
            _skin = UnityEngine.Object.Instantiate(UnityEngine.GUI.skin);
            _skin.hideFlags = HideFlags.HideAndDontSave;
            // This is null when the language needs no special font or none could be created. In
            // that case the cloned skin's font is kept.
            Font nonLatin = NonLatinFont();
            if (nonLatin != null)
                _skin.font = nonLatin;

            // Window chrome and base label look.
            _skin.window.normal.background = Tex(PanelBg);
            // onNormal is the state used for a focused window, so sharing the texture and colour
            // makes focused and unfocused windows look the same.
            _skin.window.onNormal.background = _skin.window.normal.background;
            _skin.window.normal.textColor = Gold;
            _skin.window.onNormal.textColor = Gold;
            _skin.window.fontSize = 16;
            _skin.window.fontStyle = FontStyle.Bold;
            // Top padding of 26 leaves room for the bold 16-point title above the content.
            _skin.window.padding = new RectOffset(14, 14, 26, 12);

            _skin.label.normal.textColor = Parchment;
            _skin.label.fontSize = 14;
            // Styles derived from the label inherit word wrap; CardTitle switches it back off.
            _skin.label.wordWrap = true;

            // One texture is shared by normal and onNormal so toggled buttons look like plain
            // ones. Every rebuild creates fresh 1x1 textures through Tex.
            Texture2D btn = Tex(ButtonBg);
            _skin.button.normal.background = btn;
            _skin.button.onNormal.background = btn;
            _skin.button.hover.background = Tex(ButtonHover);
            _skin.button.active.background = Tex(ButtonActive);
            _skin.button.normal.textColor = Parchment;
            _skin.button.hover.textColor = Gold;
            _skin.button.active.textColor = Gold;
            _skin.button.fontSize = 13;
            _skin.button.padding = new RectOffset(10, 10, 6, 6);
            _skin.button.margin = new RectOffset(3, 3, 3, 3);

            _skin.box.normal.background = Tex(RowBg);
            _skin.box.normal.textColor = Parchment;
            _skin.box.padding = new RectOffset(10, 10, 8, 8);

            // A fixed 12-pixel width replaces the default scrollbar width.
            _skin.verticalScrollbar.fixedWidth = 12f;

            // Derived styles used directly by draw code.
            _sectionTitle = new UnityEngine.GUIStyle(_skin.label)
            {
                fontSize = 16,
                fontStyle = FontStyle.Bold,
                margin = new RectOffset(2, 2, 8, 5),
            };
            // Derived from the restyled label, so this style already carries Parchment, word wrap
            // and the chosen font before these overrides.
            _sectionTitle.normal.textColor = Gold;

            // Word wrap is off so card titles stay on one line.
            _cardTitle = new UnityEngine.GUIStyle(_skin.label)
            {
                fontSize = 16,
                fontStyle = FontStyle.Bold,
                wordWrap = false,
            };
            _cardTitle.normal.textColor = Gold;

            // Smaller size and a dimmer tone for secondary text; wrapping is kept.
            _mutedLabel = new UnityEngine.GUIStyle(_skin.label) { fontSize = 12, wordWrap = true };
            _mutedLabel.normal.textColor = new Color(0.66f, 0.58f, 0.44f);

            // Card buttons align text top-left and wrap, so multi-line descriptions fit inside a
            // clickable card. They inherit the brown button backgrounds.
            _cardButton = new UnityEngine.GUIStyle(_skin.button)
            {
                alignment = TextAnchor.UpperLeft,
                fontSize = 13,
                wordWrap = true,
                padding = new RectOffset(12, 12, 9, 9),
                margin = new RectOffset(2, 2, 3, 3),
            };

            // A fixed height of 34 keeps a row of tabs level, whatever their text.
            _tabButton = new UnityEngine.GUIStyle(_skin.button)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                fixedHeight = 34f,
            };

            // Brighter backgrounds plus gold text in all four states mark the currently chosen
            // option.
            _selectedButton = new UnityEngine.GUIStyle(_skin.button) { fontStyle = FontStyle.Bold };
            Texture2D selected = Tex(new Color(0.52f, 0.38f, 0.16f));
            _selectedButton.normal.background = selected;
            _selectedButton.onNormal.background = selected;
            _selectedButton.hover.background = Tex(new Color(0.62f, 0.46f, 0.19f));
            _selectedButton.active.background = Tex(new Color(0.70f, 0.52f, 0.22f));
            _selectedButton.normal.textColor = Gold;
            _selectedButton.onNormal.textColor = Gold;
            _selectedButton.hover.textColor = Gold;
            _selectedButton.active.textColor = Gold;

            // Reddish backgrounds only; text colours come from the button style (Parchment
            // normally, Gold on hover and press).
            _dangerButton = new UnityEngine.GUIStyle(_skin.button);
            Texture2D danger = Tex(new Color(0.34f, 0.12f, 0.09f));
            _dangerButton.normal.background = danger;
            _dangerButton.onNormal.background = danger;
            _dangerButton.hover.background = Tex(new Color(0.48f, 0.16f, 0.10f));
            _dangerButton.active.background = Tex(new Color(0.58f, 0.20f, 0.11f));

            _centeredSmall = new UnityEngine.GUIStyle(_skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 12,
                fontStyle = FontStyle.Bold,
            };

            return _skin;
        }

        /// <summary>
        /// Each accessor calls Get so the returned style exists and matches the current language.
        /// Re-read these per draw instead of storing them, because a language change replaces the
        /// objects.
        /// </summary>
        internal static UnityEngine.GUIStyle SectionTitle { get { Get(); return _sectionTitle; } }
        internal static UnityEngine.GUIStyle CardTitle { get { Get(); return _cardTitle; } }
        internal static UnityEngine.GUIStyle MutedLabel { get { Get(); return _mutedLabel; } }
        internal static UnityEngine.GUIStyle CardButton { get { Get(); return _cardButton; } }
        internal static UnityEngine.GUIStyle TabButton { get { Get(); return _tabButton; } }
        internal static UnityEngine.GUIStyle SelectedButton { get { Get(); return _selectedButton; } }
        internal static UnityEngine.GUIStyle DangerButton { get { Get(); return _dangerButton; } }
        internal static UnityEngine.GUIStyle CenteredSmall { get { Get(); return _centeredSmall; } }

        // ------------------------------------------------------------------
        // Non-Latin glyphs: for languages that need them the skin takes
        // Font.CreateDynamicFontFromOSFont from a per-language fallback list
        // of system fonts.

        private static Font _nonLatinFont;
        /// <summary>
        /// The language that _nonLatinFont was created for. Together they form a one-entry cache
        /// separate from the skin cache.
        /// </summary>
        private static string _nonLatinFontLanguage;

        private static Font NonLatinFont()
        {
            // An early return here leaves the cached font alone, so switching back to that
            // language reuses it.
            if (!HearthfolkLocalization.NeedsNonLatinFont)
                return null;
            string language = HearthfolkLocalization.Language;
            if (_nonLatinFont != null && _nonLatinFontLanguage == language)
                return _nonLatinFont;
            _nonLatinFontLanguage = language;
            // Clearing first means a failure leaves null. Because the cache check also requires a
            // non-null font, a language that failed is tried again on the next skin rebuild.
            _nonLatinFont = null;
            try
            {
                // The names act as an ordered fallback list of installed OS fonts; 16 is the
                // requested font size.
                Font created = Font.CreateDynamicFontFromOSFont(FontCandidates(language), 16);
                if (created != null)
                {
                    created.hideFlags = HideFlags.HideAndDontSave;
                    _nonLatinFont = created;
                    Jotunn.Logger.LogInfo("Hearthfolk[lang]: system font for " + language + ": " + created.name);
                }
                else
                {
                    Jotunn.Logger.LogWarning("Hearthfolk[lang]: no system font found for " + language + "; the panels may be unreadable.");
                }
            }
            catch (System.Exception e)
            {
                // Catching here lets the skin still build with the cloned font.
                Jotunn.Logger.LogWarning("Hearthfolk[lang]: system font not created: " + e.Message);
            }
            return _nonLatinFont;
        }

        private static string[] FontCandidates(string language)
        {
            // Keys must equal HearthfolkLocalization.Language strings exactly. Any other language
            // gets the general sans-serif list.
            switch (language)
            {
                case "Chinese":
                    return new[] { "Microsoft YaHei", "SimHei", "SimSun", "Noto Sans CJK SC", "Source Han Sans SC", "PingFang SC", "Arial Unicode MS" };
                case "Chinese_Trad":
                    return new[] { "Microsoft JhengHei", "PMingLiU", "MingLiU", "Noto Sans CJK TC", "Source Han Sans TC", "PingFang TC", "Arial Unicode MS" };
                case "Japanese":
                    return new[] { "Yu Gothic", "Meiryo", "MS Gothic", "Noto Sans CJK JP", "Source Han Sans JP", "Hiragino Sans", "Arial Unicode MS" };
                case "Korean":
                    return new[] { "Malgun Gothic", "Gulim", "Batang", "Noto Sans CJK KR", "Source Han Sans KR", "Apple SD Gothic Neo", "Arial Unicode MS" };
                default:
                    return new[] { "Segoe UI", "Tahoma", "Verdana", "Arial", "DejaVu Sans", "Liberation Sans", "Noto Sans", "Helvetica" };
            }
        }

        private static UnityEngine.Texture2D Tex(UnityEngine.Color color)
        {
            // A 1x1 RGBA32 texture without mipmaps, stretched by IMGUI into a flat background.
            var t = new UnityEngine.Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, color);
            // Apply uploads the pixel; without it the texture would not show the set colour.
            t.Apply();
            return t;
        }
    }
}
