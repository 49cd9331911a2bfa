using System.Globalization;
using System.Text.RegularExpressions;

namespace Transportadora_1
{
    /// <summary>
    /// How an amount typed in the current culture is read.
    /// </summary>
    public static class FormatoNumero
    {
        /// <summary>
        /// NumberStyles.Number, with group separators accepted only where each one is followed by
        /// exactly three digits. "1.234,50" and "1 234,50" still read as 1234.50, but "12.5" where
        /// "." groups digits, or "12,50" where "," does, is not read as 125 or 1250: the parse
        /// fails, and the caller's fallback or message takes over. The text is trimmed first, as
        /// the callers trim it before parsing.
        /// </summary>
        public static NumberStyles Estilo(string texto)
        {
            string grupo = Regex.Escape(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator);

            return Regex.IsMatch((texto ?? string.Empty).Trim(), grupo + @"(?!\d{3}(?!\d))")
                ? NumberStyles.Number & ~NumberStyles.AllowThousands
                : NumberStyles.Number;
        }
    }
}
