using System.Reflection;
using System.Runtime.Loader;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using CVNEngine.Plugins;
using CVNEngine.Script;

namespace CVNEngine.Project;

/// <summary>
/// Compiles a game's <c>code/*.cs</c> in memory and extracts the parts the
/// engine talks to: <see cref="IVnPlugin"/> types and script functions
/// (the public, non-generic, non-special-name static methods of public
/// static classes).
///
/// References are the trusted platform assemblies plus the engine assembly.
///
/// The assembly is cached in the user's local data folder, keyed on a hash
/// of the engine build and the sources: re-running a game whose code has not
/// changed costs a file read rather than a compile.
/// </summary>
public static class GameCodeCompiler
{
    public sealed class Result
    {
        public List<IVnPlugin> Plugins { get; } = new();
        public List<System.Reflection.MethodInfo> Functions { get; } = new();

        /// <summary>
        /// The compiled game, so that its types can be named in a save file
        /// and found again. Null when there was no code, or nothing compiled.
        /// </summary>
        public Assembly Assembly { get; set; }
    }

    // The old namespaces are declared, empty, so files that still name
    // them in usings keep compiling.
    private const string OldNamespaces = """
        namespace VnEngine { }
        namespace VnEngine.Data { }
        namespace VnEngine.Plugins { }
        namespace VnEngine.Runtime { }
        namespace VnEngine.Script { }
        namespace VnEngine.Project { }
        namespace VnEngine.Saves { }
        """;

    /// <summary>
    /// Added as its own tree so every game file sees these namespaces without usings of its own.
    /// </summary>
    private const string GlobalUsings = """
        global using System;
        global using System.Collections.Generic;
        global using System.Linq;
        global using CVNEngine;
        global using CVNEngine.Data;
        global using CVNEngine.Plugins;
        global using CVNEngine.Runtime;
        """;

    public static Result Load(string root, List<ScriptException> errors)
    {
        var r = new Result();
        string dir = Path.Combine(root, "code");
        // No code folder, or no files, gives an empty Result whose Assembly is null.
        if (!Directory.Exists(dir)) return r;
        // Ordinal: on case-sensitive filesystems, culture comparisons break on i/I.
        var files = Directory.GetFiles(dir, "*.cs", SearchOption.AllDirectories)
            .OrderBy(f => f, StringComparer.Ordinal).ToList();
        if (files.Count == 0) return r;
        // Paths are relative to the game root. Diagnostics then read "code/x.cs", and moving the
        // game folder keeps the cache key.
        byte[] asm = CompileCached(files.Select(f => (Path.GetRelativePath(root, f).Replace('\\', '/'),
                                                          File.ReadAllText(f))).ToList(), errors);
        if (asm is null) return r;
        try
        {
            // Collectible, so the context can be unloaded once nothing holds its types.
            var context = new AssemblyLoadContext("game-code", isCollectible: true);
            // Loaded from bytes, so the cache file is not kept open.
            var assembly = context.LoadFromStream(new MemoryStream(asm));
            r.Assembly = assembly;
            foreach (var t in assembly.GetTypes())
            {
                // GetConstructor here finds only a public parameterless constructor. Plugin types
                // without one are skipped with no error.
                if (typeof(IVnPlugin).IsAssignableFrom(t) && !t.IsAbstract
                    && t.GetConstructor(Type.EmptyTypes) is not null)
                {
                    try { r.Plugins.Add((IVnPlugin)Activator.CreateInstance(t)); }
                    catch (Exception e)
                    {
                        // Activator wraps a constructor's exception, so the inner one carries the
                        // real message.
                        errors.Add(new ScriptException("code/", 0, $"couldn't create {t.Name}: {(e.InnerException ?? e).Message}"));
                    }
                    // A plugin type is never also scanned for script functions.
                    continue;
                }
                // IsPublic is false for nested types, so only top-level public static classes
                // supply functions.
                if (t.IsPublic && t.IsAbstract && t.IsSealed) // a static (sealed abstract) class
                    foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        // Special names are property accessors and operators. Open generic methods
                        // cannot be invoked without type arguments.
                        if (m.IsSpecialName || m.IsGenericMethodDefinition) continue;
                        r.Functions.Add(m);
                    }
            }
        }
        catch (Exception e)
        {
            // Plugins and functions gathered before the failure stay in r.
            errors.Add(new ScriptException("code/", 0, $"couldn't load the game code: {e.Message}"));
        }
        return r;
    }

    public static void RegisterFunctions(Result r, PluginRegistry registry, List<ScriptException> errors)
    {
        foreach (var group in r.Functions.GroupBy(m => m.DeclaringType.Name + "." + m.Name))
        {
            // Overloads sharing a Class.Method name become one script function, tried fewest
            // parameters first.
            var overloads = group.OrderBy(m => m.GetParameters().Length).ToList();
            try
            {
                registry.AddFunction(group.Key, (c, a, named) => Invoke(overloads, a, named));
            }
            catch (InvalidOperationException e)
            {
                // A rejected registration is reported, and the remaining functions still register.
                errors.Add(new ScriptException("code/", 0, e.Message));
            }
        }
    }

    private static object Invoke(List<MethodInfo> overloads, IReadOnlyList<object> args,
                                 IReadOnlyDictionary<string, object> named)
    {
        // First overload the call fits: arg count between required and max, names recognized.
        var m = overloads.FirstOrDefault(o => Fits(o, args.Count, named)) ?? overloads[^1];
        // When no overload fits, the one with the most parameters is used: a missing value throws
        // below, and so do more arguments than it takes.
        var ps = m.GetParameters();
        if (args.Count > ps.Length) throw new ArgumentException($"{m.Name} takes at most {ps.Length} arguments");
        var call = new object[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            object v;
            // Positional arguments fill first. A named value is read only for a parameter past
            // them. With f(a, b = 2), the call (1, b: 5) passes [1, 5].
            if (i < args.Count) v = args[i];
            else if (named.TryGetValue(ps[i].Name, out var nv)) v = nv;
            else if (ps[i].HasDefaultValue) { call[i] = ps[i].DefaultValue; continue; }
            else throw new ArgumentException($"{m.Name} needs a value for '{ps[i].Name}'");
            call[i] = Convert(v, ps[i].ParameterType);
        }
        // Reflection wraps anything the method throws in TargetInvocationException.
        return m.Invoke(null, call);
    }

    private static bool Fits(MethodInfo m, int count, IReadOnlyDictionary<string, object> named)
    {
        var ps = m.GetParameters();
        // Three arguments never fit a two-parameter overload.
        if (count > ps.Length) return false;
        // Each parameter left over needs a default or a named value.
        for (int i = count; i < ps.Length; i++)
            if (!ps[i].HasDefaultValue && !named.ContainsKey(ps[i].Name)) return false;
        return true;
    }

    /// <summary>Converts a script value to a parameter's declared type.</summary>
    public static object Convert(object v, Type t)
    {
        // int? is converted as int.
        Type u = Nullable.GetUnderlyingType(t) ?? t;
        // Null becomes default(T), such as 0 or false, for a plain value type. A nullable or
        // reference parameter gets null.
        if (v is null)
            return u.IsValueType && u == t ? Activator.CreateInstance(t) : null;
        if (u == typeof(object)) return v;
        // A string parameter gets the displayed form, so 3.0 arrives as "3" and a list as "[a,
        // b]".
        if (u == typeof(string)) return CVNEngine.Runtime.Values.Display(v);
        // By truthiness: "" gives false and 2.0 gives true.
        if (u == typeof(bool)) return CVNEngine.Runtime.Values.Truthy(v);
        // A value that is not a number becomes 0 instead of an error; a bool becomes 1 or 0.
        if (u == typeof(double)) return CVNEngine.Runtime.Values.TryNumber(v, out var d) ? d : 0.0;
        if (u == typeof(float)) return CVNEngine.Runtime.Values.TryNumber(v, out var f) ? (float)f : 0f;
        // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
        if (u == typeof(int)) return CVNEngine.Runtime.Values.TryNumber(v, out var n) ? (int)Math.Round(n) : 0;
        if (u == typeof(long)) return CVNEngine.Runtime.Values.TryNumber(v, out var l) ? (long)Math.Round(l) : 0L;
        // Enum names match case-insensitively, and an unknown name throws.
        if (u.IsEnum && v is string es) return Enum.Parse(u, es, ignoreCase: true);
        // Elements convert one by one, recursively. Any single-argument generic type gets a
        // List<E>.
        if (v is List<object> list)
        {
            if (u.IsArray)
            {
                Type e = u.GetElementType();
                var arr = Array.CreateInstance(e, list.Count);
                for (int i = 0; i < list.Count; i++) arr.SetValue(Convert(list[i], e), i);
                return arr;
            }
            if (u.IsGenericType && u.GetGenericArguments().Length == 1)
            {
                Type e = u.GetGenericArguments()[0];
                var target = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(e));
                foreach (var item in list) target.Add(Convert(item, e));
                return target;
            }
        }
        // Anything else must already be of the parameter's type.
        if (!u.IsInstanceOfType(v))
            throw new ArgumentException($"expected {u.Name} but got {CVNEngine.Runtime.Values.TypeName(v)}");
        return v;
    }

    // The game's code compiles under the preview language version, with
    // nullable annotations enabled.
    private static byte[] CompileCached(List<(string path, string text)> sources, List<ScriptException> errors)
    {
        // The key covers the engine build and every source -- anything that
        // would change what comes out must change the name, or the cache
        // silently serves stale code.
        var key = new System.Text.StringBuilder(typeof(Game).Assembly.ManifestModule.ModuleVersionId.ToString());
        // The NUL separators keep file boundaries, so path "a" with text "bc" hashes differently
        // from path "ab" with text "c".
        foreach (var (path, text) in sources) key.Append('\0').Append(path).Append('\0').Append(text);
        // 24 hex digits are the first 96 bits of the SHA-256.
        string hash = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(key.ToString()))).Substring(0, 24);
        // One folder for every game; identical sources under the same engine build share a file.
        // It is the user's own, not the shared temp folder, where anyone could leave a file under
        // this name.
        string cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), Brand.FileName, "code-cache");
        string cachePath = Path.Combine(cacheDir, hash + ".dll");
        if (File.Exists(cachePath))
        {
            try { return File.ReadAllBytes(cachePath); }
            catch (IOException) { /* fall through and recompile */ }
        }

        var opts = new CSharpParseOptions(LanguageVersion.Preview);
        var trees = sources.Select(s => CSharpSyntaxTree.ParseText(s.text, opts, path: s.path,
                                                                    encoding: System.Text.Encoding.UTF8)).ToList();
        trees.Add(CSharpSyntaxTree.ParseText(GlobalUsings, opts, path: "<usings>"));
        trees.Add(CSharpSyntaxTree.ParseText(OldNamespaces, opts, path: "<old-names>"));

        var compilation = CSharpCompilation.Create(
            "GameCode_" + hash,
            trees,
            References(),
            new CSharpCompilationOptions(
                OutputKind.DynamicallyLinkedLibrary,
                optimizationLevel: OptimizationLevel.Release,
                nullableContextOptions: NullableContextOptions.Annotations));
        using (var ms = new MemoryStream())
        {
            var emit = compilation.Emit(ms);
            if (!emit.Success)
            {
                // Only the first 30 errors are reported; warnings are dropped.
                foreach (var d in emit.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Take(30))
                {
                    var span = d.Location.GetLineSpan();
                    // Line numbers are 1-based. A diagnostic with no file is reported against
                    // "code/".
                    errors.Add(new ScriptException(span.Path is { Length: > 0 } p ? p : "code/",
                                                   span.StartLinePosition.Line + 1, $"C# {d.Id}: {d.GetMessage()}"));
                }
                // Load turns null into an empty Result.
                return null;
            }
            // Only a built assembly is cached; the cache is advisory, so
            // failing here just means compiling again next time.
            var asm = ms.ToArray();
            // Written under a name of its own and then renamed, so an interrupted or concurrent
            // write never leaves a truncated file under the cached name.
            string tmp = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(cacheDir);
                File.WriteAllBytes(tmp, asm);
                File.Move(tmp, cachePath, overwrite: true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return asm;
        }
    }

    /// <summary>
    /// Built once and reused by every later compile in the process.
    /// </summary>
    private static List<MetadataReference> _refs;

    private static List<MetadataReference> References()
    {
        if (_refs is not null) return _refs;
        // If the host gives no list, only the engine assembly is referenced.
        var paths = (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        // The engine assembly is referenced directly so functions can use the
        // I/O, data, and plugin types without extra usings.
        string engine = typeof(Game).Assembly.Location;
        // Location is empty when the engine was not loaded from a file, and then it is skipped.
        if (engine.Length > 0 && !paths.Contains(engine)) paths.Add(engine);
        _refs = paths
            .Where(File.Exists)
            .Where(p => !Path.GetFileName(p).StartsWith("Microsoft.CodeAnalysis", StringComparison.OrdinalIgnoreCase))
            .Select(p => MetadataReference.CreateFromFile(p))
            .ToList<MetadataReference>();
        return _refs;
    }
}
