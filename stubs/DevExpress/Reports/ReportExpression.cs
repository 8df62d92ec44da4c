// Stands in for the DevExpress report expression language as far as the reports write it: field references
// ("[Amount]", "[Customer.Name]"), number, string and boolean literals, comparisons (==, =, !=, <>, <, <=,
// >, >=), And/Or/Not (also &&, ||, !), + - * / and parentheses.
using System.Globalization;

namespace DevExpress.XtraReports.UI;

internal sealed class ReportExpression
{
    private readonly string text;
    private int at;
    private readonly Func<string, object?> field;

    private ReportExpression(string text, Func<string, object?> field)
    {
        this.text = text;
        this.field = field;
    }

    public static object? Evaluate(string expression, Func<string, object?> field)
    {
        var parser = new ReportExpression(expression, field);
        var value = parser.Or();
        parser.Space();
        if (parser.at < parser.text.Length)
            throw new FormatException($"Unexpected '{parser.text[parser.at..]}' in expression '{expression}'.");
        return value;
    }

    public static bool IsTrue(object? value) => value switch
    {
        bool b => b,
        null => false,
        string s => s.Length > 0,
        _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture) != 0,
    };

    private object? Or()
    {
        var left = And();
        while (Take("||") || TakeWord("or"))
        {
            var right = And();
            left = IsTrue(left) || IsTrue(right);
        }
        return left;
    }

    private object? And()
    {
        var left = Comparison();
        while (Take("&&") || TakeWord("and"))
        {
            var right = Comparison();
            left = IsTrue(left) && IsTrue(right);
        }
        return left;
    }

    private object? Comparison()
    {
        var left = Sum();
        foreach (var op in new[] { "==", "!=", "<>", "<=", ">=", "=", "<", ">" })
        {
            if (!Take(op)) continue;
            var right = Sum();
            var order = Compare(left, right);
            return op switch
            {
                "==" or "=" => order == 0,
                "!=" or "<>" => order != 0,
                "<" => order < 0,
                "<=" => order <= 0,
                ">" => order > 0,
                _ => order >= 0,
            };
        }
        return left;
    }

    private object? Sum()
    {
        var left = Product();
        while (true)
        {
            if (Take("+"))
            {
                var right = Product();
                left = left is string || right is string ? $"{left}{right}" : Number(left) + Number(right);
            }
            else if (Take("-")) left = Number(left) - Number(Product());
            else return left;
        }
    }

    private object? Product()
    {
        var left = Unary();
        while (true)
        {
            if (Take("*")) left = Number(left) * Number(Unary());
            else if (Take("/")) left = Number(left) / Number(Unary());
            else return left;
        }
    }

    private object? Unary()
    {
        if (Take("!") || TakeWord("not")) return !IsTrue(Unary());
        if (Take("-")) return -Number(Unary());
        return Primary();
    }

    private object? Primary()
    {
        Space();
        if (Take("("))
        {
            var value = Or();
            Expect(")");
            return value;
        }
        if (Take("["))
        {
            var end = text.IndexOf(']', at);
            if (end < 0) throw new FormatException($"Missing ']' in expression '{text}'.");
            var name = text[at..end];
            at = end + 1;
            return field(name);
        }
        if (Take("'"))
        {
            var value = new System.Text.StringBuilder();
            while (at < text.Length)
            {
                if (text[at] == '\'' && at + 1 < text.Length && text[at + 1] == '\'') { value.Append('\''); at += 2; continue; }
                if (text[at] == '\'') { at++; return value.ToString(); }
                value.Append(text[at++]);
            }
            throw new FormatException($"Unclosed string in expression '{text}'.");
        }
        if (TakeWord("true")) return true;
        if (TakeWord("false")) return false;
        if (TakeWord("null") || TakeWord("?")) return null;
        var start = at;
        while (at < text.Length && (char.IsDigit(text[at]) || text[at] == '.')) at++;
        if (at > start) return decimal.Parse(text[start..at], CultureInfo.InvariantCulture);
        // This stub parses no function calls such as Iif(...) or Upper(...); any name that is not
        // a keyword ends here in a FormatException. The DevExpress expression language evaluates
        // its built-in functions instead.
        throw new FormatException($"Unexpected '{text[at..]}' in expression '{text}'.");
    }

    private static decimal Number(object? value) => value switch
    {
        null => 0,
        bool b => b ? 1 : 0,
        string s => decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0,
        DateTime => throw new FormatException("Dates cannot be added here."),
        _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
    };

    private static int Compare(object? a, object? b)
    {
        if (a is null || b is null) return a is null && b is null ? 0 : a is null ? -1 : 1;
        if (IsNumeric(a) || IsNumeric(b))
        {
            try { return Number(a).CompareTo(Number(b)); } catch (FormatException) { }
        }
        if (a is bool || b is bool) return IsTrue(a).CompareTo(IsTrue(b));
        if (a is IComparable ca && a.GetType() == b.GetType()) return ca.CompareTo(b);
        return string.Compare(a.ToString(), b.ToString(), StringComparison.Ordinal);
    }

    private static bool IsNumeric(object value) => value is int or long or short or byte or decimal or double or float || value.GetType().IsEnum;

    private void Space()
    {
        while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
    }

    private bool Take(string token)
    {
        Space();
        if (string.CompareOrdinal(text, at, token, 0, token.Length) != 0) return false;
        at += token.Length;
        return true;
    }

    private bool TakeWord(string word)
    {
        Space();
        if (at + word.Length > text.Length || string.Compare(text, at, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0)
            return false;
        if (at + word.Length < text.Length && char.IsLetterOrDigit(text[at + word.Length])) return false;
        at += word.Length;
        return true;
    }

    private void Expect(string token)
    {
        if (!Take(token)) throw new FormatException($"Expected '{token}' in expression '{text}'.");
    }
}
