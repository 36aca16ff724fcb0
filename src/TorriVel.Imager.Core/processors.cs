/*
 * Looks up processor names in an embedded tab-separated inventory that is loaded once, on first
 * use. Queries and inventory names pass through the same Normalise and Compact steps, so every
 * comparison is made on uppercase alphanumeric keys with the spaces removed. CanonicalName looks
 * for an exact key, Search ranks entries that contain every query token, and Similar offers at
 * most four one-edit near misses, but only when Search finds nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TorriVel.Imager.Core
{
    public static class ProcessorNames
    {
        /// <summary>
        /// Lazy defers reading the resource until first use; in its default thread-safe mode an
        /// exception from Load is cached and rethrown on every later access.
        /// </summary>
        private static readonly Lazy<Entry[]> Entries = new Lazy<Entry[]>(Load);
        public static int Count => Entries.Value.Length;

        public static bool ContainsModel(string value)
        {
            return CanonicalName(value) != null;
        }

        public static string CanonicalName(string value)
        {
            // "Intel(R) Core(TM) i5-8250U CPU @ 1.60GHz" normalises to "INTEL CORE I5 8250U" and
            // compacts to "INTELCOREI58250U". The INTEL and AMD prefixes let a query without a
            // brand, such as "Core i5-8250U", hit a branded name. The first entry in inventory
            // order wins.
            string key = Compact(Normalise(value));
            return key.Length == 0 ? null :
                Entries.Value.FirstOrDefault(entry => entry.Model == key || entry.Key == key ||
                    entry.Key == "INTEL" + key || entry.Key == "AMD" + key)?.Name;
        }

        public static string[] Search(string query, int limit = 8)
        {
            // Every space-separated query token must appear in the entry's compacted name. Rank 0
            // is an exact model, number or name match, 1 a prefix of the model or number, 2 the
            // compacted query as a substring of the name, and 3 tokens matched apart. Ties go to
            // the shorter name, then ordinal order, and at most 20 results are returned whatever
            // the limit.
            if (limit <= 0) return Array.Empty<string>();
            string normal = Normalise(query);
            string key = Compact(normal);
            if (key.Length < 2) return Array.Empty<string>();
            string[] tokens = normal.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return Entries.Value
                .Where(entry => tokens.All(token => entry.Key.Contains(token)))
                .Select(entry => new
                {
                    Entry = entry,
                    Rank = entry.Model == key || entry.Number == key || entry.Key == key ? 0 :
                           entry.Model.StartsWith(key, StringComparison.Ordinal) || entry.Number.StartsWith(key, StringComparison.Ordinal) ? 1 :
                           entry.Key.Contains(key) ? 2 : 3
                })
                .OrderBy(item => item.Rank)
                .ThenBy(item => item.Entry.Name.Length)
                .ThenBy(item => item.Entry.Name, StringComparer.Ordinal)
                .Take(Math.Min(limit, 20))
                .Select(item => item.Entry.Name)
                .ToArray();
        }

        public static string[] Similar(string query)
        {
            string normal = Normalise(query);
            string key = Compact(normal);
            // Digit runs are joined with "/" and must equal the entry's Digits exactly. If the
            // inventory held "Intel Core i5-8250U", a query "Intle Core i5-8250U" fails Search on
            // the token INTLE, but it shares digits "5/8250" and is one transposition from the
            // name key, so it is offered.
            if (key.Length < 4 || Search(query, 8).Length > 0) return Array.Empty<string>();
            string numbers = string.Join("/", Regex.Matches(normal, @"\d+").Cast<Match>().Select(m => m.Value));
            if (numbers.Length == 0) return Array.Empty<string>();
            // A query that mentions INTEL or AMD is limited to names that begin with that brand.
            return Entries.Value.Where(entry => entry.Digits == numbers &&
                    (!normal.Contains("INTEL") || entry.Name.StartsWith("Intel ", StringComparison.Ordinal)) &&
                    (!normal.Contains("AMD") || entry.Name.StartsWith("AMD ", StringComparison.Ordinal)) &&
                    (OneEditAway(key, entry.Key) || OneEditAway(key, entry.Model)))
                .OrderBy(entry => entry.Name.Length)
                .ThenBy(entry => entry.Name, StringComparer.Ordinal)
                .Take(4)
                .Select(entry => entry.Name)
                .ToArray();
        }

        /// <summary>
        /// Skips the shared prefix, then allows one substitution or one swap of adjacent characters
        /// for equal lengths, or one insertion for lengths that differ by one. Equal strings also
        /// return true. Example: "ABCD" against "ACBD" stops at index 1; the tails "CD" and "BD"
        /// differ, but B and C are swapped and the rest "D" matches, so the result is true.
        /// </summary>
        private static bool OneEditAway(string left, string right)
        {
            if (Math.Abs(left.Length - right.Length) > 1) return false;
            int index = 0;
            while (index < Math.Min(left.Length, right.Length) && left[index] == right[index]) index++;
            if (index == Math.Min(left.Length, right.Length)) return true;
            if (left.Length == right.Length)
                return left.Substring(index + 1) == right.Substring(index + 1) ||
                    (index + 1 < left.Length && left[index] == right[index + 1] &&
                     left[index + 1] == right[index] && left.Substring(index + 2) == right.Substring(index + 2));
            return left.Length < right.Length ? left.Substring(index) == right.Substring(index + 1)
                                            : left.Substring(index + 1) == right.Substring(index);
        }

        private static string Normalise(string value)
        {
            // Null or overlong input becomes "", and callers treat that as no match. FormKC folds
            // full-width forms to ASCII, and Normalize throws ArgumentException on invalid code
            // points such as a lone surrogate.
            if (value == null || value.Length > 160) return "";
            try { value = value.Replace("®", "").Replace("™", "").Normalize(NormalizationForm.FormKC).ToUpperInvariant(); }
            catch (ArgumentException) { return ""; }
            // Removes trademark marks, the word PROCESSOR, generation markers such as "12TH GEN",
            // and everything from CPU, WITH RADEON, "@" or an "N-CORE" word to the end of the
            // text.
            value = Regex.Replace(value, @"\(R\)|\(TM\)|\bPROCESSOR\b|\bCPU\b.*$|\bWITH\s+RADEON\b.*$|@.*$|\b\d+(?:ST|ND|RD|TH)\s+GEN\b|\b\d+-CORE\b.*$", " ");
            // Chinese-script brand and family names become their English tokens, so both spellings
            // yield the same key.
            value = value.Replace("英特尔", " INTEL ").Replace("酷睿", " CORE ").Replace("锐龙", " RYZEN ")
                         .Replace("赛扬", " CELERON ").Replace("奔腾", " PENTIUM ").Replace("速龙", " ATHLON ");
            // Turns a short Ryzen tier into the full word: "AMD R7 5800H" becomes "AMD RYZEN 7
            // 5800H".
            value = Regex.Replace(value, @"\bR([3579])(?=\b|[- ])", "RYZEN $1");
            return Regex.Replace(value, @"[^A-Z0-9]+", " ").Trim();
        }

        private static string Compact(string value) => value.Replace(" ", "");

        /// <summary>
        /// Each line needs exactly three tab-separated fields, and the third is ignored. The name
        /// must be at most 100 characters and unique ignoring case, and the model must not be
        /// empty. A single bad or empty line fails the whole inventory.
        /// </summary>
        private static Entry[] Load()
        {
            using (Stream stream = typeof(ProcessorNames).Assembly.GetManifestResourceStream("TorriVel.Imager.ProcessorNames.tsv"))
            {
                if (stream == null) throw new InvalidDataException("Missing processor-name inventory.");
                using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
                {
                    var entries = new List<Entry>();
                    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] parts = line.Split('\t');
                        if (parts.Length != 3 || parts[0].Length > 100 || parts[1].Length == 0 || !names.Add(parts[0]))
                            throw new InvalidDataException("Invalid processor-name inventory.");
                        entries.Add(new Entry(parts[0], parts[1]));
                    }
                    return entries.ToArray();
                }
            }
        }

        /// <summary>
        /// Keys are computed once per entry. A model "i5-8250U" gives Model "I58250U" and Number
        /// "8250U", the last normalised token. A name "Intel Core i5-8250U" gives Digits "5/8250".
        /// </summary>
        private sealed class Entry
        {
            internal readonly string Name, Key, Model, Number, Digits;
            internal Entry(string name, string model)
            {
                Name = name;
                Key = Compact(Normalise(name));
                Model = Compact(Normalise(model));
                Number = Normalise(model).Split(' ').Last();
                Digits = string.Join("/", Regex.Matches(Normalise(name), @"\d+").Cast<Match>().Select(m => m.Value));
            }
        }
    }
}
