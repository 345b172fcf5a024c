/*
 * Evaluates parsed expression trees against a GameState, recursing through Eval for each
 * sub-expression with the same state, source position and optional locals. A name resolves from
 * locals first, then state variables, constants, registered function names, the _history_list, and
 * finally dotted paths through dictionaries. A call looks up its handler in the registry,
 * evaluates positional then named arguments, runs the handler with a fresh PluginContext and
 * normalises what it returns. Failures surface as ScriptRuntimeException at the expression's
 * position, while JumpSignal passes through untouched so jumps keep working from inside calls.
 */
using System.Reflection;
using CVNEngine.Plugins;
using CVNEngine.Script;

namespace CVNEngine.Runtime;

/// <summary>
/// Evaluates the expressions a script can compute: names, numbers, strings, lists,
/// dictionaries, operators, and function calls. The functions themselves aren't built in — each
/// one is the handler its plugin declared, looked up in the registry.
/// </summary>
public sealed class Evaluator
{
    private readonly PluginRegistry _registry;
    private readonly Data.Database _db;
    /// <summary>
    /// Third tier of name lookup, after locals and state variables, so a variable of the same name
    /// hides a constant.
    /// </summary>
    private readonly Dictionary<string, object?> _constants;

    public Evaluator(PluginRegistry registry, Data.Database db, Dictionary<string, object?> constants)
    {
        _registry = registry;
        _db = db;
        _constants = constants;
    }

    /// <summary>
    /// Evaluation with no locals, so names resolve from state variables onward.
    /// </summary>
    public object? Eval(Expr e, GameState s, SourcePos pos) => Eval(e, s, pos, null);

    public object? Eval(Expr e, GameState s, SourcePos pos, IReadOnlyDictionary<string, object?>? locals)
    {
        switch (e)
        {
            case LiteralExpr l: return l.Value;

            case ListExpr l:
                return l.Items.Select(x => Eval(x, s, pos, locals)).ToList();

            case IndexExpr ix:
            {
                var target = Eval(ix.Target, s, pos, locals);
                var key = Eval(ix.Index, s, pos, locals);
                // The key is cast to int, which truncates, and a negative index counts from the
                // end: for a 3-item list, -1 becomes 2, while -4 becomes -1 and raises the
                // out-of-range error.
                if (target is List<object?> list && Values.TryNumber(key, out var n))
                {
                    var i = (int)n;
                    if (i < 0) i += list.Count;           // negative indexes count from the end
                    if (i >= 0 && i < list.Count) return list[i];
                    throw new ScriptRuntimeException(pos, $"index {i} is outside the list (it has {list.Count} items)");
                }
                // Dictionaries take only text keys; a number used on a dictionary falls through to
                // the "can't index" error.
                if (target is Dictionary<string, object?> dict && key is string ks)
                    return dict.TryGetValue(ks, out var v) ? v : throw new ScriptRuntimeException(pos, $"no key '{ks}'");
                // Text indexing takes no negative index; an index out of range also ends at the
                // "can't index" error.
                if (target is string text && Values.TryNumber(key, out var ni) && ni >= 0 && ni < text.Length)
                    return text[(int)ni].ToString();
                throw new ScriptRuntimeException(pos, "can't index " + Values.TypeName(target));
            }

            case NameExpr nm:
                if (locals != null && locals.TryGetValue(nm.Name, out var local)) return local;
                if (s.Vars.TryGetValue(nm.Name, out var variable)) return variable;
                if (_constants.TryGetValue(nm.Name, out var constant)) return constant;
                // A bare function name evaluates to a FunctionRef, so a function can be passed as
                // a value without being called.
                if (_registry.Functions.ContainsKey(nm.Name)) return new FunctionRef(nm.Name);
                if (nm.Name == "_history_list") return HistoryList(s);
                // Dotted paths are tried last and only for names containing a dot, so a variable
                // literally named "a.b" wins over walking into "a".
                if (nm.Name.Contains('.') && TryDotted(nm.Name, s, locals, out var dot)) return dot;
                throw new ScriptRuntimeException(pos, "unknown variable '" + nm.Name + "'");

            case MemberExpr mem:
            {
                var target = Eval(mem.Target, s, pos, locals);
                // Member access works only on dictionaries; a missing key and a non-dictionary
                // target give the same error.
                if (target is Dictionary<string, object?> dict && dict.TryGetValue(mem.Member, out var v)) return v;
                throw new ScriptRuntimeException(pos, Values.TypeName(target) + " has no '" + mem.Member + "'");
            }

            case UnaryExpr u:
            {
                var operand = Eval(u.Operand, s, pos, locals);
                // Any operator other than "not" is treated as numeric negation.
                return u.Op == "not" ? !Values.Truthy(operand) : -Num(operand, pos, "-");
            }

            case CondExpr c:
                return Values.Truthy(Eval(c.Condition, s, pos, locals)) ? Eval(c.Then, s, pos, locals) : Eval(c.Else, s, pos, locals);

            case BinaryExpr b:
                // "and" and "or" short-circuit and return an operand itself rather than a bool: 0
                // or "x" gives "x", and 0 and f() never calls f.
                if (b.Op == "and") { var left = Eval(b.Left, s, pos, locals); return Values.Truthy(left) ? Eval(b.Right, s, pos, locals) : left; }
                if (b.Op == "or") { var left = Eval(b.Left, s, pos, locals); return Values.Truthy(left) ? left : Eval(b.Right, s, pos, locals); }
                return Binary(b.Op, Eval(b.Left, s, pos, locals), Eval(b.Right, s, pos, locals), pos);

            case CallExpr call:
            {
                // The function is looked up before its arguments are evaluated, so an unknown name
                // fails without running any argument.
                if (!_registry.Functions.TryGetValue(call.Function, out var fn))
                    throw new ScriptRuntimeException(pos, "unknown function '" + call.Function + "'");
                var args = call.Args.Select(a => Eval(a, s, pos, locals)).ToList();
                var named = call.Named.ToDictionary(kv => kv.Key, kv => Eval(kv.Value, s, pos, locals));
                // The catch order matters: the control-flow and script exceptions are rethrown
                // before the final catch-all would wrap them.
                try { return Values.Normalize(fn.Handler(new PluginContext(s, _db), args, named)); }
                catch (ScriptRuntimeException) { throw; }
                catch (JumpSignal) { throw; }                // these carry control flow, not errors
                catch (TargetInvocationException ex) when (ex.InnerException is JumpSignal or ScriptRuntimeException) { throw ex.InnerException!; }
                catch (TargetInvocationException ex) when (ex.InnerException != null) { throw new ScriptRuntimeException(pos, $"{call.Function}(): {ex.InnerException.GetType().Name}: {ex.InnerException.Message}"); }
                catch (Exception ex) { throw new ScriptRuntimeException(pos, call.Function + "(): " + ex.Message); }
            }
        }
        // Reached for any expression type none of the cases above handles.
        throw new ScriptRuntimeException(pos, "can't evaluate this expression");
    }

    /// <summary>
    /// A dotted name can walk into a variable: the evaluator takes the longest prefix that is
    /// a local, a variable or a constant and steps down the rest through dictionaries.
    /// </summary>
    private bool TryDotted(string name, GameState s, IReadOnlyDictionary<string, object?>? locals, out object? value)
    {
        var parts = name.Split('.');
        value = null;
        // Tries the longest prefix first: for "a.b.c" it checks "a.b" with "c" left to walk, then
        // "a" with "b.c"; a prefix that resolves but can't be walked falls back to the next
        // shorter one.
        for (var cut = parts.Length - 1; cut >= 1; cut--)
        {
            var head = string.Join('.', parts[..cut]);
            object? current;
            if (locals != null && locals.TryGetValue(head, out current) ||
                s.Vars.TryGetValue(head, out current) ||
                _constants.TryGetValue(head, out current))
            {
                var walked = true;
                for (var i = cut; i < parts.Length && walked; i++)
                {
                    if (current is Dictionary<string, object?> dict && dict.TryGetValue(parts[i], out var next)) current = next;
                    else walked = false;
                }
                // Success only when every remaining part was found; a non-dictionary or missing
                // key on the way rejects this prefix.
                if (walked) { value = current; return true; }
            }
        }
        return false;
    }

    private static double Num(object? v, SourcePos pos, string op)
    {
        if (!Values.TryNumber(v, out var n))
            throw new ScriptRuntimeException(pos, "'" + op + "' needs numbers but got " + Values.TypeName(v));
        return n;
    }

    public static object? Binary(string op, object? a, object? b, SourcePos pos)
    {
        switch (op)
        {
            case "==": return Values.AreEqual(a, b);
            case "!=": return !Values.AreEqual(a, b);
            case "in":
                if (b is List<object?> list) return list.Any(x => Values.AreEqual(x, a));
                // Text containment needs a text needle and compares ordinally; for a dictionary,
                // "in" checks the keys, and a non-text needle gives false.
                if (b is string text) return a is string needle && text.Contains(needle, StringComparison.Ordinal);
                if (b is Dictionary<string, object?> map) return a is string key && map.ContainsKey(key);
                throw new ScriptRuntimeException(pos, "'in' needs a list or text but got " + Values.TypeName(b));
            case "+":
                // If either side is text, both are joined as display text, so "a" + 1 gives "a1"
                // and never a number.
                if (a is string || b is string) return Values.Display(a) + Values.Display(b);   // join as text
                return Num(a, pos, op) + Num(b, pos, op);
            case "-": return Num(a, pos, op) - Num(b, pos, op);
            case "*": return Num(a, pos, op) * Num(b, pos, op);
            case "/":
            {
                var divisor = Num(b, pos, op);
                // Only "/" checks for a zero divisor; the other arithmetic operators apply double
                // arithmetic directly.
                if (divisor == 0) throw new ScriptRuntimeException(pos, "division by zero");
                return Num(a, pos, op) / divisor;
            }
            case "%": return Num(a, pos, op) % Num(b, pos, op);
            case "<=" or ">=" or "<" or ">":
            {
                int cmp;
                // Two texts compare ordinally; any other pairing must be two numbers, or Num
                // raises the "needs numbers" error.
                if (a is string sa && b is string sb) cmp = string.CompareOrdinal(sa, sb);
                else cmp = Num(a, pos, op).CompareTo(Num(b, pos, op));
                return op switch { "<" => cmp < 0, "<=" => cmp <= 0, ">" => cmp > 0, _ => cmp >= 0 };
            }
            default: throw new ScriptRuntimeException(pos, "unknown operator '" + op + "'");
        }
    }

    /// <summary>
    /// _history_list: the dialogue log in order, each entry a dictionary of who, what, color,
    /// who_args and what_args.
    /// </summary>
    private static List<object?> HistoryList(GameState s) =>
        s.Log.Select(e => (object?)new Dictionary<string, object?>
        {
            // who_args holds a color only when the entry has one, while what_args is always empty.
            ["who"] = e.Speaker,
            ["what"] = e.Text,
            ["color"] = e.Color,
            ["who_args"] = e.Color == null ? new Dictionary<string, object?>() : new Dictionary<string, object?> { ["color"] = e.Color },
            ["what_args"] = new Dictionary<string, object?>(),
        }).ToList();
}
