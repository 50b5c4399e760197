/*
 * Checks the English table against the French templates that key it and against the Loc calls in
 * the application sources. One test compares placeholder indices entry by entry. The other finds
 * each Loc.T and Loc.F call in the source tree by regex and rebuilds the key Loc would look up
 * with Key, which relies on Char to decode escapes and on SkipCode to step over the code inside
 * interpolation holes.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zenvorix.Tests;

/// <summary>
/// Table anglaise Assets/i18n/en.json (copiée depuis src/) : gabarits cohérents et clés présentes
/// pour chaque Loc.T("…") et Loc.F($"…") des sources.
/// </summary>
public class TranslationTests
{
    static readonly Dictionary<string, string> Table = JsonSerializer.Deserialize<Dictionary<string, string>>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "i18n", "en.json")))!;

    /// <summary>
    /// Matches {0}, {1,-8} or {2:N1} and captures the index; the lookbehind skips a brace escaped
    /// as {{.
    /// </summary>
    static readonly Regex Placeholder = new(@"(?<!\{)\{(\d+)(?:,-?\d+)?(?::[^}]*)?\}");

    static IEnumerable<int> Indices(string template) =>
        Placeholder.Matches(template).Select(m => int.Parse(m.Groups[1].Value)).Distinct().Order();

    [Fact]
    public void English_templates_use_the_placeholders_of_their_french_key()
    {
        foreach (var (french, english) in Table)
        {
            // Only the set of indices must match, so {0} then {1} against {1} then {0} passes.
            Assert.True(Indices(french).SequenceEqual(Indices(english)), $"{french} => {english}");
            // Gabarit bien formé : string.Format ne lève pas avec autant d'arguments que la clé.
            if (Indices(french).Any()) _ = string.Format(english, new object[Indices(french).Max() + 1]);
        }
    }

    [Fact]
    public void Every_loc_literal_in_the_sources_has_an_entry()
    {
        // Climbs from the test output folder to the first parent holding src/Zenvorix.csproj.
        var src = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(src.FullName, "src", "Zenvorix.csproj"))) src = src.Parent!;
        var keys = new List<string>();
        foreach (var file in Directory.EnumerateFiles(Path.Combine(src.FullName, "src"), "*.cs", SearchOption.AllDirectories))
        {
            var code = File.ReadAllText(file);
            foreach (Match call in Regex.Matches(code, @"\bLoc\s*\.\s*([TF])\s*\(\s*"))
                if (Key(code, call.Index + call.Length, call.Groups[1].Value == "F") is { } key) keys.Add(key);
        }
        // Guards against a pass that found next to no keys, such as one run over the wrong folder.
        Assert.True(keys.Count > 100, "sources introuvables");
        Assert.Equal([], keys.Distinct().Where(k => !Table.ContainsKey(k)));
    }

    /// <summary>
    /// Clé cherchée par Loc : littéral (concaténé par +) pour T, gabarit numéroté de
    /// FormattableString.Format pour F. Null si l'argument n'est pas une constante.
    /// </summary>
    static string? Key(string code, int i, bool interpolated)
    {
        var key = new StringBuilder();
        if (interpolated)
        {
            if (!code[i..].StartsWith("$\"")) return null;
            int hole = 0;
            i += 2;
            while (code[i] != '"')
            {
                if (code[i] == '{' && code[i + 1] != '{')
                {
                    int end = SkipCode(code, i + 1, ",:}");
                    // Holes are numbered left to right, so $"{name} has {count,5:N0}" gives the
                    // key {0} has {1,5:N0}.
                    key.Append('{').Append(hole++);
                    if (code[end] == ',')
                    {
                        int stop = SkipCode(code, end + 1, ":}");
                        // Spaces are dropped and int.Parse normalizes the alignment, so {x, - 3}
                        // gives {0,-3}.
                        key.Append(',').Append(int.Parse(code[(end + 1)..stop].Replace(" ", "")));
                        end = stop;
                    }
                    if (code[end] == ':')
                    {
                        key.Append(':');
                        for (end++; code[end] != '}';) end = Char(code, end, key);
                    }
                    key.Append('}');
                    i = end + 1;
                }
                else if (code[i] is '{' or '}') { key.Append(code, i, 2); i += 2; }
                else i = Char(code, i, key);
            }
            return key.ToString();
        }
        // Each pass reads one literal, then needs either a plus before another quote or the
        // closing parenthesis: "a" + "b") gives ab, while "a" + name gives null.
        while (code[i] == '"')
        {
            for (i++; code[i] != '"';) i = Char(code, i, key);
            var next = Regex.Match(code[(i + 1)..], @"^\s*(\+\s*(?="")|\))");
            if (!next.Success) return null;
            // The lookahead leaves the next quote unconsumed, so i lands on it for the next pass.
            i += 1 + next.Length;
            if (next.Value.EndsWith(')')) return key.ToString();
        }
        return null;
    }

    /// <summary>Lit un caractère d'une chaîne C# ordinaire (séquences d'échappement comprises).</summary>
    static int Char(string code, int i, StringBuilder into)
    {
        if (code[i] != '\\') { into.Append(code[i]); return i + 1; }
        char c = code[i + 1];
        if (c == 'u') { into.Append((char)Convert.ToInt32(code.Substring(i + 2, 4), 16)); return i + 6; }
        into.Append(c switch { 'n' => '\n', 't' => '\t', 'r' => '\r', '0' => '\0', _ => c });
        return i + 2;
    }

    /// <summary>Avance dans une expression jusqu'à un caractère d'arrêt hors parenthèses et chaînes.</summary>
    static int SkipCode(string code, int i, string stops)
    {
        for (int depth = 0; ; i++)
        {
            char c = code[i];
            if (depth == 0 && stops.Contains(c)) return i;
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
            else if (c == '\'') i = code.IndexOf('\'', i + (code[i + 1] == '\\' ? 3 : 2));
            else if (c == '"' || c == '$' && code[i + 1] == '"')
            {
                // Chaîne imbriquée ; une interpolation imbriquée est parcourue trou par trou.
                bool nested = c == '$';
                // Inside a nested string a backslash skips the next character, and each hole of a
                // nested interpolation recurses so its braces do not close the outer hole.
                for (i += nested ? 2 : 1; code[i] != '"'; i++)
                    if (code[i] == '\\') i++;
                    else if (nested && code[i] == '{' && code[i + 1] != '{') i = SkipCode(code, i + 1, "}");
                    else if (nested && code[i] is '{' or '}') i++;
            }
        }
    }
}
