// Stand-in for the MelonLoader mod loader: the mod base class, its logger and the attribute that names the mod.
using System;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string msg) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {msg}");
        public static void Error(string msg) => Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [ERROR] {msg}");
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            // The author argument is dropped in this stub, unlike MelonLoader, whose attribute
            // keeps it as Author.
            SystemType = type; Name = name; Version = version;
        }
    }
}
