using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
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

    public static readonly string Entry = (string)Get("RegKey");

    /// <summary>
    /// Chooses the folder and installs as the window does, with the shortcut box ticked.
    /// </summary>
    public static string Install(string folder, CancellationToken ct = default(CancellationToken), Action<string> status = null)
    {
        Set("maintenance", false);
        Set("repair", false);
        Call("ReadCatalog");
        Set("previous", Call("Registered"));
        Set("root", Call("ValidateDestination", folder));
        Call("Install", new Action<int, string>((value, text) => status?.Invoke(text)), ct, true);
        return (string)Get("root");
    }

    /// <summary>
    /// Clicks the buttons of the message boxes that come up, in turn, as a user would.
    /// </summary>
    public static void Answer(params string[] buttons)
    {
        new Thread(() =>
        {
            foreach (string text in buttons)
                for (Button button = null; button == null; Thread.Sleep(100))
                {
                    try { button = Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(b => b.Text == text && b.Visible); }
                    catch (InvalidOperationException) { }
                    if (button != null) button.Invoke(new Action(button.PerformClick));
                }
        }) { IsBackground = true }.Start();
    }
}
