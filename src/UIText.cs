/*
 * Prepares UI strings for TextMeshPro in two steps. Sanitize swaps symbols a font may lack for
 * plain characters or drops them, and the casing helpers apply Turkish rules. UpperOutsideTags
 * uppercases only the text between rich-text tags, so tag names and hex colour codes keep their
 * case. The two preprocessor classes plug these steps into TMP: one sanitizes and then uppercases,
 * and the other only sanitizes.
 */
using System.Globalization;
using TMPro;

namespace MMO
{
    /// <summary>
    /// Paylaşılan metin yardımcıları: Türkçe kurallarıyla büyük/küçük harf çevirimi ve
    /// fontta glifi bulunmayabilecek özel işaretlerin temizlenmesi
    /// (<see cref="Upper"/>/<see cref="Sanitize"/>).
    /// </summary>
    public static class UIText
    {
        /// <summary>
        /// Turkish casing maps i to İ and ı to I, so "bilgi" becomes "BİLGİ" rather than "BILGI".
        /// </summary>
        public static readonly CultureInfo TR = new CultureInfo("tr-TR");

        /// <summary>
        /// Null becomes an empty string and an empty string is returned as is, so callers never get
        /// null back.
        /// </summary>
        public static string Upper(string s) => string.IsNullOrEmpty(s) ? s ?? "" : s.ToUpper(TR);
        public static string Lower(string s) => string.IsNullOrEmpty(s) ? s ?? "" : s.ToLower(TR);

        /// <summary>
        /// Etiketler ve içindeki parametre/hex kodları (<c>&lt;…&gt;</c>) koruyarak yalnız metin
        /// kısmını büyültür — embedde Türkçe mesaj içeren log/duyuru panelleri için (<c>"&lt;color=#ffd35a&gt;[Duyuru]&lt;/color&gt;
        /// Yeni kilit açıldı: Şüpheli Dükkan"</c>).
        /// </summary>
        public static string UpperOutsideTags(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            if (s.IndexOf('<') < 0) return s.ToUpper(TR);
            var sb = new System.Text.StringBuilder(s.Length);
            int i = 0, n = s.Length;
            while (i < n)
            {
                // Each pass uppercases the text before the next '<' and then copies the tag
                // through '>' unchanged; for example, "<b>hi</b>" yields "<b>", "HI" and "</b>".
                int lt = s.IndexOf('<', i);
                if (lt < 0) { sb.Append(s.Substring(i).ToUpper(TR)); break; }
                if (lt > i) sb.Append(s.Substring(i, lt - i).ToUpper(TR));
                int gt = s.IndexOf('>', lt);
                // A '<' with no closing '>' is not treated as a tag, so it and everything after it
                // are uppercased.
                if (gt < 0) { sb.Append(s.Substring(lt).ToUpper(TR)); break; }
                sb.Append(s, lt, gt - lt + 1);
                i = gt + 1;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fontta glifi bulunmayabilecek özel işaretleri güvenli eşdeğerlerine çevirir ya da
        /// kaldırır; kaldırılan işaretin bıraktığı fazla boşluğu da temizler. Surrogate
        /// çiftleri (emoji vb.) atlanır.
        /// </summary>
        public static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            int first = 0;
            while (first < s.Length && !NeedsFix(s[first])) first++;
            if (first == s.Length) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            sb.Append(s, 0, first);
            for (int i = first; i < s.Length; i++)
            {
                char c = s[i];
                // A high surrogate followed by any character drops both, which removes emoji. A
                // high surrogate at the very end falls through and is removed by the checks below.
                if (char.IsHighSurrogate(c) && i + 1 < s.Length) { i++; continue; }
                if (!NeedsFix(c)) { sb.Append(c); continue; }
                var r = Replacement(c);
                // Dropping a symbol also drops one adjacent space. "Win ★ now" becomes "Win now",
                // a leading "★ Go" skips the space that follows, and a trailing star removes the
                // space before it.
                if (r.Length == 0)
                {
                    if (sb.Length > 0 && sb[sb.Length - 1] == ' ' &&
                        (i + 1 >= s.Length || s[i + 1] == ' ')) sb.Length--;
                    else if (sb.Length == 0 && i + 1 < s.Length && s[i + 1] == ' ') i++;
                }
                else sb.Append(r);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Characters from 0x2000 up need fixing unless exempted here. Within 0x2000–0x206F only
        /// 0x2023 and 0x2042 count, so everything below 0x2000, including ASCII, passes through.
        /// </summary>
        private static bool NeedsFix(char c)
            => c >= 0x2000 && c != 0x2022 && c != 0x2026 && c != 0x2013 && c != 0x2014
               && (c > 0x206F || c == 0x2023 || c == 0x2042);

        private static string Replacement(char c)
        {
            switch (c)
            {
                case '→': case '‣': case '⇒': case '➤': case '➜': case '➔': case '⮞':
                case '▶': case '►': return "»";
                case '←': case '⇐': case '◄': case '◀': return "«";
                case '■': case '●': case '◆': case '♦': case '✦': case '✧': case '▪': case '⬥': return "•";
                case '□': case '○': case '◇': case '◦': return "°";
                case '☑': case '✔': case '✓': return "+";
                case '✗': case '✘': case '✕': case '✖': return "×";
                case '↑': case '▲': case '⬆': case '⁺': return "+";
                case '↓': case '▼': case '⬇': return "-";
                case '★': case '☆': case '❤': case '♥': case '⚔': case '⚡': case '☠': case '♚': case '♛':
                case '✪': case '❖': case '⁂': return ""; // süs — kaldır
                // Any flagged character without a mapping is removed, the same as the decorative
                // symbols above.
                default: return "";
            }
        }
    }

    /// <summary>
    /// TMP ön işleyicisi: metni <see cref="UIText.Sanitize"/> ile temizler, ardından etiketler
    /// dışındaki kısmı Türkçe kurallarıyla büyük harfe çevirir.
    /// </summary>
    public sealed class TurkishCapsPreprocessor : ITextPreprocessor
    {
        /// <summary>
        /// The preprocessor holds no state, so one shared instance can serve every text component.
        /// </summary>
        public static readonly TurkishCapsPreprocessor Instance = new TurkishCapsPreprocessor();
        /// <summary>
        /// Sanitizing runs first, so uppercasing works on text whose symbols are already replaced
        /// and whose edges are trimmed.
        /// </summary>
        public string PreprocessText(string text) => UIText.UpperOutsideTags(UIText.Sanitize(text));
    }

    /// <summary>Sanitize-only — büyük harfe çevirmeden.</summary>
    public sealed class GlyphSafePreprocessor : ITextPreprocessor
    {
        public static readonly GlyphSafePreprocessor Instance = new GlyphSafePreprocessor();
        public string PreprocessText(string text) => UIText.Sanitize(text);
    }
}
