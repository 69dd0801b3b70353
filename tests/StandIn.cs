using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using MeltaTra.Client;
using Xunit;

// The tests share the stand-in's state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeltaTra.Tests
{
    /// <summary>
    /// Drives the stand-in for the native SDK and the server: each test loads a seed it writes,
    /// in a folder of its own, and starts with no cached connections.
    /// </summary>
    public static class StandIn
    {
        private delegate int LoadSeedFunction(string strPath);
        private delegate int PostSysEventFunction(string strEvent);

        private static readonly IntPtr s_hLibrary = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory,
            (string)typeof(SDK).GetField("DLLNAME", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)));

        /// <summary>The folder of the current test's files.</summary>
        public static string Folder { get; private set; }

        /// <summary>Writes the seed ("{dir}" stands for the test's folder) and loads it.</summary>
        public static void Load(string strSeed)
        {
            ConnectionFactory.Shutdown();
            Folder = Path.Combine(Path.GetTempPath(), "meltatra-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            string strPath = Path.Combine(Folder, "seed.txt");
            File.WriteAllText(strPath, strSeed.Replace("{dir}", Folder));
            Assert.Equal(1, Export<LoadSeedFunction>("STUB_LoadSeed")(strPath));
        }

        /// <summary>Posts a system event that no SDK call causes (format: see STUB_PostSysEvent).</summary>
        public static void PostSysEvent(string strEvent)
        {
            Assert.Equal(1, Export<PostSysEventFunction>("STUB_PostSysEvent")(strEvent));
        }

        /// <summary>A function of the stand-in that the client assembly does not reach, as a delegate.</summary>
        public static T Export<T>(string strName) where T : Delegate
        {
            return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(s_hLibrary, strName));
        }
    }
}
