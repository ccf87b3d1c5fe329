// Stand-in for the Gnomic engine's content manager: data assets are XML files under the content
// root read with XmlSerializerUtil; art assets have no files and become run-time placeholders
// (blank texture, empty font, pass-through effect, silent sound, engine animation objects).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Gnomic.Entities;
using Gnomic.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace Gnomic.Core
{
    public class ContentTracker : ContentManager
    {
        private readonly Dictionary<string, object> loaded = new Dictionary<string, object>();
        private readonly List<IDisposable> placeholders = new List<IDisposable>();

        public ContentTracker(IServiceProvider services, bool useSourceAssets) : base(services)
        {
        }

        public override T Load<T>(string assetName)
        {
            string key = typeof(T).FullName + "|" + assetName;
            object asset;
            if (!loaded.TryGetValue(key, out asset))
            {
                asset = LoadFromData<T>(assetName);
                loaded[key] = asset;
            }
            return (T)asset;
        }

        /// <summary>A fresh, uncached copy (callers change what they get).</summary>
        public T LoadFromData<T>(string path)
        {
            string file = GetFilePath(path);
            if (File.Exists(file))
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    return (T)XmlSerializerUtil.Read(typeof(T), stream, true);
                }
            }
            if (typeof(T) == typeof(List<EntitySettings>))
            {
                // Screen layouts are editor scenes that are not shipped: an absent one is empty.
                return (T)(object)new List<EntitySettings>();
            }
            return (T)CreatePlaceholder(typeof(T), path);
        }

        /// <summary>Frees the placeholders made for assets since the last call (the level's art).</summary>
        public void DisposeUntrackedAssets()
        {
            foreach (IDisposable d in placeholders)
            {
                d.Dispose();
            }
            placeholders.Clear();
            List<string> keys = new List<string>(loaded.Keys);
            foreach (string key in keys)
            {
                if (loaded[key] is IDisposable)
                {
                    loaded.Remove(key);
                }
            }
        }

        public override void Unload()
        {
            DisposeUntrackedAssets();
            loaded.Clear();
            base.Unload();
        }

        private string GetFilePath(string path)
        {
            string root = RootDirectory.Replace('\\', '/');
            if (!Path.IsPathRooted(root))
            {
                root = Path.Combine(AppContext.BaseDirectory, root);
            }
            return Path.Combine(root, (path ?? "").Replace('\\', '/') + ".xml");
        }

        private object CreatePlaceholder(Type type, string path)
        {
            GraphicsDevice device = ((IGraphicsDeviceService)ServiceProvider.GetService(typeof(IGraphicsDeviceService))).GraphicsDevice;
            object asset;
            if (type == typeof(Texture2D))
            {
                asset = new Texture2D(device, 1, 1);
            }
            else if (type == typeof(SpriteFont))
            {
                // Text is drawn by the UI stand-in; this font draws nothing.
                asset = new SpriteFont(new Texture2D(device, 1, 1), new List<Rectangle> { new Rectangle(0, 0, 1, 1) }, new List<Rectangle> { Rectangle.Empty },
                    new List<char> { ' ' }, 16, 0, new List<Vector3> { Vector3.Zero }, ' ');
                return asset;
            }
            else if (type == typeof(Effect))
            {
                asset = StandInEffect.Create(device);
            }
            else if (type == typeof(SoundEffect))
            {
                asset = new SoundEffect(new byte[4410], 22050, AudioChannels.Mono);
            }
            else if (type == typeof(Song))
            {
                return null;
            }
            else if (type.Namespace == "Gnomic.Anim")
            {
                return Activator.CreateInstance(type);
            }
            else
            {
                throw new ContentLoadException("Content file not found: " + GetFilePath(path));
            }
            placeholders.Add((IDisposable)asset);
            return asset;
        }
    }

    /// <summary>
    /// Builds a DesktopGL effect (MonoGame's MGFX format, version 10, GLSL pixel shader) that draws
    /// its texture unchanged and declares the parameters the game's post-processing sets.
    /// </summary>
    internal static class StandInEffect
    {
        private const string PixelShader =
            "#ifdef GL_ES\nprecision mediump float;\nprecision mediump int;\n#endif\n\n" +
            "uniform sampler2D ps_s0;\nvarying vec4 vFrontColor;\nvarying vec4 vTexCoord0;\n\n" +
            "void main()\n{\n\tgl_FragColor = texture2D(ps_s0, vTexCoord0.xy) * vFrontColor;\n}\n";

        private const int SampleCount = 15;

        private static byte[] code;

        public static Effect Create(GraphicsDevice device)
        {
            if (code == null)
            {
                code = Build();
            }
            return new Effect(device, code);
        }

        private static byte[] Build()
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter w = new BinaryWriter(body);
            w.Write(0); // constant buffers
            w.Write(1); // shaders
            w.Write(false); // pixel shader
            byte[] glsl = Encoding.ASCII.GetBytes(PixelShader);
            w.Write(glsl.Length);
            w.Write(glsl);
            w.Write((byte)1); // sampler: 2D, texture slot 0, sampler slot 0, no state, name, parameter 0
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(false);
            w.Write("ps_s0");
            w.Write((byte)0);
            w.Write((byte)0); // constant buffers used
            w.Write((byte)0); // vertex attributes

            w.Write(8); // parameters
            WriteParameter(w, EffectParameterClass.Object, EffectParameterType.Texture2D, "Texture", 0, 0);
            foreach (string name in new[] { "BloomThreshold", "BloomIntensity", "BaseIntensity", "BloomSaturation", "BaseSaturation" })
            {
                WriteParameter(w, EffectParameterClass.Scalar, EffectParameterType.Single, name, 1, 1);
            }
            WriteParameter(w, EffectParameterClass.Scalar, EffectParameterType.Single, "SampleWeights", 1, 1, SampleCount);
            WriteParameter(w, EffectParameterClass.Vector, EffectParameterType.Single, "SampleOffsets", 1, 2, SampleCount);

            w.Write(1); // techniques
            w.Write("StandIn");
            w.Write(0); // annotations
            w.Write(1); // passes
            w.Write("P0");
            w.Write(0); // annotations
            w.Write(-1); // no vertex shader: SpriteBatch's stays bound
            w.Write(0); // pixel shader
            w.Write(false); // blend, depth and rasterizer states
            w.Write(false);
            w.Write(false);
            w.Write(Encoding.ASCII.GetBytes("MGFX"));
            w.Flush();

            MemoryStream file = new MemoryStream();
            BinaryWriter f = new BinaryWriter(file);
            f.Write(Encoding.ASCII.GetBytes("MGFX"));
            f.Write((byte)10); // format version
            f.Write((byte)0); // OpenGL profile
            f.Write(body.Length.GetHashCode()); // effect key
            f.Write(body.ToArray());
            return file.ToArray();
        }

        private static void WriteParameter(BinaryWriter w, EffectParameterClass cls, EffectParameterType type, string name, int rows, int columns, int elements = 0)
        {
            w.Write((byte)cls);
            w.Write((byte)type);
            w.Write(name);
            w.Write(""); // semantic
            w.Write(0); // annotations
            w.Write((byte)rows);
            w.Write((byte)columns);
            w.Write(elements);
            for (int i = 0; i < elements; i++)
            {
                WriteParameter(w, cls, type, "", rows, columns);
            }
            w.Write(0); // struct members
            if (elements == 0 && type == EffectParameterType.Single)
            {
                for (int i = 0; i < rows * columns; i++)
                {
                    w.Write(0f);
                }
            }
        }
    }
}
