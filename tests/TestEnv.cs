using System.IO;
using System.Reflection;
using ScopeViewApp;

/// <summary>Probes the drivers once, as Main does, and keeps the settings file out of the user's folder.</summary>
static class TestEnv
{
    static TestEnv()
    {
        AppSettings.FilePath = Path.Combine(Path.GetTempPath(), "scopeview-tests-" + Path.GetRandomFileName(), "settings.txt");
        NativeProbe.Initialize();
    }

    public static void Init() { }

    /// <summary>A private field of one of the program's windows.</summary>
    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }
}
