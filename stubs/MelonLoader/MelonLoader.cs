// Stand-in for the MelonLoader mod loader: the mod base class, its logger, the assembly attribute by which
// the loader finds a mod, and the loading of a mod; plus the IL2CPP class injector that lets a mod's
// component classes be added to game objects. Written from what the mod and the host example call; not
// the loader.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnApplicationStart()
        {
        }
    }

    /// <summary>Names the mod class of an assembly and who made it.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonModInfo : Attribute
    {
        public MelonModInfo(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
            DownloadLink = downloadLink;
        }

        public Type SystemType { get; }

        public string Name { get; }

        public string Version { get; }

        public string Author { get; }

        public string DownloadLink { get; }
    }

    public static class MelonModLogger
    {
        /// <summary>A line headed by the name of the calling mod.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Log(string txt) =>
            Console.WriteLine($"[{Assembly.GetCallingAssembly().GetCustomAttribute<MelonModInfo>()?.Name}] {txt}");
    }

    public static class MelonHandler
    {
        /// <summary>Finds the assembly's mod through its MelonModInfo, makes it and starts it.</summary>
        public static MelonMod LoadMod(Assembly assembly)
        {
            MelonModInfo info = assembly.GetCustomAttribute<MelonModInfo>()
                                ?? throw new BadImageFormatException($"{assembly.GetName().Name} has no MelonModInfo");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Console.WriteLine($"Loaded {info.Name} v{info.Version} by {info.Author}");
            mod.OnApplicationStart();
            return mod;
        }
    }
}

namespace UnhollowerRuntimeLib
{
    public static class ClassInjector
    {
        /// <summary>Lets the class, which has only the IntPtr constructor, be added as a component.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class => UnityEngine.Object.Injected.Add(typeof(T));
    }
}
