/*
 * Stands in for the model's reading of an Ask question. For the plan prompt it takes the catalogue
 * the prompt itself lists: the dataset whose name the question uses, and a period token the
 * question spells out, give a one-step report plan; a question that names no dataset is answered
 * unsupported with the prompt's first unsupported code. For the intent prompt it answers with the
 * listed example whose words the question shares most, or unsupported when it shares none.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LlamaServer;

public static partial class AskAnswers
{
    [GeneratedRegex(@"^\s*""(.+)""\s*=>\s*(\{.*\})\s*$")]
    private static partial Regex Example();

    [GeneratedRegex(@"[a-z0-9]+")]
    private static partial Regex Word();

    public static string Plan(string system, string user)
    {
        string question;
        try
        {
            question = JsonNode.Parse(user)?["question"]?.GetValue<string>() ?? user;
        }
        catch (JsonException)
        {
            question = user;
        }
        var words = Words(question);
        var text = " " + string.Join(' ', words) + " ";
        var lines = system.Split('\n').Select(l => l.Trim()).ToList();

        var datasets = lines.SkipWhile(l => !l.StartsWith("Datasets", StringComparison.Ordinal)).Skip(1)
            .Where(l => l.StartsWith("- ", StringComparison.Ordinal) && l.Contains(':'))
            .Select(l => l[2..l.IndexOf(':')].Trim());
        var dataset = datasets
            .Select(name => (name, parts: Words(Regex.Replace(name, "([a-z])([A-Z])", "$1 $2"))))
            .Where(d => d.parts.All(p => words.Contains(p) || words.Contains(p + "s") || (p.EndsWith('s') && words.Contains(p[..^1]))))
            .OrderByDescending(d => d.parts.Count).Select(d => d.name).FirstOrDefault();
        if (dataset is null)
        {
            var code = After(lines, "unsupported codes:").FirstOrDefault() ?? "unsupported";
            return new JsonObject { ["v"] = 1, ["outcome"] = "unsupported", ["unsupported"] = new JsonObject { ["code"] = code } }.ToJsonString();
        }

        var step = new JsonObject { ["id"] = "s1", ["dataset"] = dataset, ["measures"] = new JsonArray("default") };
        var period = After(lines, "period tokens:").Where(t => !t.Contains('('))
            .OrderByDescending(t => t.Length)
            .FirstOrDefault(t => text.Contains(" " + t.Replace('_', ' ') + " ", StringComparison.Ordinal));
        if (period is not null) step["period"] = new JsonObject { ["token"] = period };
        return new JsonObject { ["v"] = 1, ["outcome"] = "report", ["steps"] = new JsonArray(step) }.ToJsonString();
    }

    public static string Intent(string system, string user)
    {
        var start = user.IndexOf("<question>", StringComparison.Ordinal);
        var end = user.IndexOf("</question>", StringComparison.Ordinal);
        var question = Words(start >= 0 && end > start ? user[(start + 10)..end] : user).ToHashSet();
        var best = system.Split('\n').Select(l => Example().Match(l)).Where(m => m.Success)
            .Select(m => (answer: m.Groups[2].Value, score: Overlap(question, Words(m.Groups[1].Value).ToHashSet())))
            .Where(e => e.score > 0).OrderByDescending(e => e.score).FirstOrDefault();
        return best.answer
            ?? """{"status":"unsupported","intent":null,"period":null,"from":null,"to":null,"limit":null,"days":null}""";
    }

    private static double Overlap(HashSet<string> a, HashSet<string> b) =>
        a.Count + b.Count == 0 ? 0 : (double)a.Intersect(b).Count() / a.Union(b).Count();

    private static List<string> Words(string text) => Word().Matches(text.ToLowerInvariant()).Select(m => m.Value).ToList();

    /// <summary>The comma-separated entries of the prompt line that begins with <paramref name="prefix"/>.</summary>
    private static IEnumerable<string> After(List<string> lines, string prefix) =>
        lines.FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal)) is { } line
            ? line[prefix.Length..].Split(", ").Select(t => t.Trim()).Where(t => t.Length > 0)
            : [];
}
