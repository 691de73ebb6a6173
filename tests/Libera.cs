using System;
using System.IO;
using System.Reflection;
using Xunit;

// Setup keeps its state in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Reaches the installer's own members, which are private, by reflection.
/// </summary>
static class Libera
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    public static readonly Assembly Program = Assembly.Load("LiberaSetup");
    public static readonly Type Setup = Program.GetType("Setup");
    /// <summary>
    /// What build.sh made: out/game, the stand-in game, and out/site, what the publisher wrote.
    /// </summary>
    public static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "out"));

    public static object Call(string method, params object[] args) => Call(Setup, null, method, args);

    public static object Call(Type type, object target, string method, params object[] args)
    {
        try { return type.GetMethod(method, Any).Invoke(target, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static object Get(string field, object target = null) => Setup.GetField(field, Any).GetValue(target);

    public static void Set(string field, object value) => Setup.GetField(field, Any).SetValue(null, value);
}
