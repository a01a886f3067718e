/*
 * Builds fonts for the launcher's forms, trying a fixed list of family names in order and falling
 * back to the system message box font. For each family, the requested style is used when the
 * family reports it, otherwise SelectAvailableStyle picks a fallback style. Each call returns a
 * new Font object.
 */
using System;
using System.Drawing;

namespace VeldeRo.Launcher
{
    internal static class Win7Ui
    {
        /// <summary>
        /// Tried in this order; the first family that can be created wins.
        /// </summary>
        private static readonly string[] PreferredFontFamilies = new string[]
        {
            "Segoe UI",
            "Tahoma",
            "Microsoft Sans Serif",
            "Arial"
        };

        public static Font CreateFont(float size, FontStyle preferredStyle)
        {
            foreach (string familyName in PreferredFontFamilies)
            {
                Font font = TryCreateFont(familyName, size, preferredStyle);
                if (font != null)
                {
                    return font;
                }
            }

            // Reached only when none of the four families could be created.
            Font systemFont = SystemFonts.MessageBoxFont;
            FontStyle style = SelectAvailableStyle(systemFont.FontFamily, preferredStyle);
            try
            {
                return new Font(systemFont.FontFamily, size, style, GraphicsUnit.Point);
            }
            catch (ArgumentException)
            {
                // If the family rejects this size or style, a copy of the system font is returned
                // at its own size, not the requested one.
                return (Font)systemFont.Clone();
            }
        }

        private static Font TryCreateFont(string familyName, float size, FontStyle preferredStyle)
        {
            try
            {
                // The FontFamily constructor throws ArgumentException for a family that is not
                // installed, and that moves the loop on to the next name. The family is not
                // disposed: under Mono the Font keeps this very object and breaks with it.
                FontFamily family = new FontFamily(familyName);
                FontStyle style = SelectAvailableStyle(family, preferredStyle);
                return new Font(family, size, style, GraphicsUnit.Point);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Checks the requested style first, then Regular, Bold, Italic, Underline and Strikeout. A
        /// family offering only Bold, asked for Regular, gives Bold. If none is reported, Regular
        /// is returned anyway; a Font constructor rejecting it throws ArgumentException, which
        /// TryCreateFont turns into a move to the next family.
        /// </summary>
        private static FontStyle SelectAvailableStyle(FontFamily family, FontStyle preferredStyle)
        {
            if (family.IsStyleAvailable(preferredStyle))
            {
                return preferredStyle;
            }

            if (family.IsStyleAvailable(FontStyle.Regular))
            {
                return FontStyle.Regular;
            }

            if (family.IsStyleAvailable(FontStyle.Bold))
            {
                return FontStyle.Bold;
            }

            if (family.IsStyleAvailable(FontStyle.Italic))
            {
                return FontStyle.Italic;
            }

            if (family.IsStyleAvailable(FontStyle.Underline))
            {
                return FontStyle.Underline;
            }

            if (family.IsStyleAvailable(FontStyle.Strikeout))
            {
                return FontStyle.Strikeout;
            }

            return FontStyle.Regular;
        }
    }
}
