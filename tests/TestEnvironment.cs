using System.IO;
using System.Runtime.CompilerServices;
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
            string dir = Path.Combine(Path.GetTempPath(), "sh-tests-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            System.AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(dir, true);
        }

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
