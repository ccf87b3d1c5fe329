using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Microsoft.Xna.Framework.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SquareHeroes.Tests
{
    static class TestEnvironment
    {
        /// <summary>
        /// The layer keeps its files under LocalApplicationData, which follows XDG_DATA_HOME on
        /// Linux: point it at a fresh folder before anything reads it.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            // A RemoteMachine's load of this assembly shares the folder.
            if (AssemblyLoadContext.GetLoadContext(typeof(TestEnvironment).Assembly).Name == RemoteMachine.ContextName)
                return;
            string dir = Path.Combine(Path.GetTempPath(), "sh-tests-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            // OpenAL reads the process environment: without a sound device it needs the null driver.
            System.Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", "null");
            setenv("ALSOFT_DRIVERS", "null", 1);
            // No run may use the game's own server address.
            Directory.CreateDirectory(Path.Combine(dir, "SquareHeroes"));
            File.WriteAllText(Path.Combine(dir, "SquareHeroes", "config.xml"),
                "<?xml version=\"1.0\"?>\n<Config>\n  <ServerAddress>127.0.0.1</ServerAddress>\n</Config>\n");
            System.AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(dir, true);
        }

        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        /// <summary>What a send and a receive do: the written bytes become the reader's.</summary>
        internal static PacketReader Deliver(PacketWriter writer)
        {
            writer.Flush();
            byte[] data = ((MemoryStream)writer.BaseStream).ToArray();
            var reader = new PacketReader();
            reader.BaseStream.Write(data, 0, data.Length);
            reader.BaseStream.Position = 0;
            return reader;
        }
    }
}
