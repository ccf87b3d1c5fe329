// Stand-in for the Gnomic engine's utility classes (Gnomic.Util): timers, random numbers, hashing,
// object pools, colour and vector helpers, as the game calls them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework;

namespace Gnomic.Util
{
    public enum HorizontalAlignment { Left, Center, Right, Centre = Center }

    public class SimpleTimer
    {
        public SimpleTimer(float interval) { Interval = interval; }

        public float Interval { get; set; }
        public float Elapsed { get; set; }
        public bool Ready { get; set; }

        /// <summary>Advances the timer; returns true once Interval has passed since the last Reset.</summary>
        public bool Update(float dt)
        {
            if (!Ready)
            {
                Elapsed += dt;
                Ready = Elapsed >= Interval;
            }
            return Ready;
        }

        public void Reset()
        {
            Elapsed = 0;
            Ready = false;
        }

        public void Reset(float interval)
        {
            Interval = interval;
            Reset();
        }
    }

    public static class Rand
    {
        static readonly Random random = new Random();

        public static int Next() { return random.Next(); }
        public static int Next(int max) { return random.Next(max); }
        public static int Next(int min, int max) { return random.Next(min, max); }
        public static double NextDouble() { return random.NextDouble(); }
        public static float NextFloat() { return (float)random.NextDouble(); }
    }

    /// <summary>Deterministic integer hashing plus a small seeded generator, identical on every machine.</summary>
    public static class FastHash
    {
        static uint state;

        public static uint GetHash(uint x)
        {
            x ^= x >> 16;
            x *= 0x7feb352d;
            x ^= x >> 15;
            x *= 0x846ca68b;
            x ^= x >> 16;
            return x;
        }

        /// <summary>A value in [0, 1) derived from x.</summary>
        public static float GetHashFloat(uint x) { return (GetHash(x) >> 8) / 16777216f; }

        public static void SetSeed(int seed) { state = (uint)seed; }

        public static uint Next(int max)
        {
            state = GetHash(state + 0x9e3779b9);
            return max > 0 ? state % (uint)max : 0;
        }

        public static float NextFloat()
        {
            state = GetHash(state + 0x9e3779b9);
            return (state >> 8) / 16777216f;
        }
    }

    /// <summary>Pool: Fetch hands out a free item (making one while fewer than max exist), Insert returns one.</summary>
    public class CacheQueue<T> where T : class
    {
        readonly Queue<T> free = new Queue<T>();
        readonly Func<T> factory;
        readonly int max;
        int created;

        public CacheQueue() { }

        public CacheQueue(int max, Func<T> factory)
        {
            this.max = max;
            this.factory = factory;
        }

        public T Fetch()
        {
            if (free.Count > 0)
                return free.Dequeue();
            if (factory != null && created < max)
            {
                created++;
                return factory();
            }
            return null;
        }

        public void Insert(T item)
        {
            if (!free.Contains(item))
                free.Enqueue(item);
        }
    }

    public class CacheList<T> where T : class
    {
        readonly List<T> items = new List<T>();

        public T Fetch()
        {
            if (items.Count == 0)
                return null;
            T item = items[0];
            items.RemoveAt(0);
            return item;
        }

        public void Insert(T item)
        {
            if (!items.Contains(item))
                items.Add(item);
        }

        public void RemoveSpecificObject(T item) { items.Remove(item); }
    }

    /// <summary>Pool of reusable objects made with new T() when empty.</summary>
    public class Cache<T> where T : class, new()
    {
        readonly Stack<T> free;

        public Cache(int n)
        {
            free = new Stack<T>(n);
            for (int i = 0; i < n; i++)
                free.Push(new T());
        }

        public T Fetch() { return free.Count > 0 ? free.Pop() : new T(); }

        public void Insert(T item) { free.Push(item); }
    }

    /// <summary>Fixed-size ring: adding beyond the size overwrites the oldest item.</summary>
    public class CircularQueue<T>
    {
        readonly T[] items;
        int next, count;

        public CircularQueue(int n) { items = new T[n]; }

        public void Add(T item)
        {
            items[next] = item;
            next = (next + 1) % items.Length;
            count = Math.Min(count + 1, items.Length);
        }

        public bool Contains(T item)
        {
            for (int i = 0; i < count; i++)
                if (EqualityComparer<T>.Default.Equals(items[i], item))
                    return true;
            return false;
        }
    }

    public class DelayedActions
    {
        readonly List<KeyValuePair<Action, float>> actions = new List<KeyValuePair<Action, float>>();

        public void AddAction(Action a, float seconds) { actions.Add(new KeyValuePair<Action, float>(a, seconds)); }

        public void Update(float dt)
        {
            var due = new List<Action>();
            for (int i = actions.Count - 1; i >= 0; i--)
            {
                float left = actions[i].Value - dt;
                if (left <= 0)
                {
                    due.Insert(0, actions[i].Key);
                    actions.RemoveAt(i);
                }
                else
                    actions[i] = new KeyValuePair<Action, float>(actions[i].Key, left);
            }
            foreach (Action a in due)
                a();
        }
    }

    public static class VectorUtils
    {
        public static Vector2 AsVec2(this Vector3 v) { return new Vector2(v.X, v.Y); }
        public static Vector3 AsVec3(this Vector2 v) { return new Vector3(v, 0); }

        /// <summary>The angle wrapped to [0, 2π) in 256 steps.</summary>
        public static byte GetAngleAsByte(float angle)
        {
            float turns = angle / MathHelper.TwoPi;
            turns -= (float)Math.Floor(turns);
            return (byte)((int)Math.Round(turns * 256) & 0xFF);
        }

        public static Vector2 GetDirectionFromAngle(float angle) { return new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)); }
        public static Vector2 GetPerpendicular(Vector2 v) { return new Vector2(-v.Y, v.X); }
        public static float GetRotationAngle(Vector2 v) { return (float)Math.Atan2(v.Y, v.X); }

        public static List<Vector2> TranslateList(this List<Vector2> l, Vector2 offset)
        {
            var result = new List<Vector2>(l.Count);
            foreach (Vector2 v in l)
                result.Add(v + offset);
            return result;
        }
    }

    public static class SingleStringBuilder
    {
        static readonly StringBuilder builder = new StringBuilder();

        /// <summary>The one shared builder, emptied.</summary>
        public static StringBuilder AcquireBuilder()
        {
            builder.Clear();
            return builder;
        }
    }

    public static class StringBuilderExtensions
    {
        public static StringBuilder AppendFormatNoGarbage(this StringBuilder sb, string fmt, params object[] args) { return sb.AppendFormat(fmt, args); }

        public static bool EqualsString(this StringBuilder sb, string s, bool ignoreCase = false)
        {
            return string.Equals(sb.ToString(), s, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
    }

    public static class ColourUtils
    {
        /// <summary>Scales hue, saturation and value by the given factors.</summary>
        public static Color AdjustHSV(Color c, float h, float s, float v)
        {
            float hue, sat, val;
            ToHSV(c, out hue, out sat, out val);
            return ColorFromHSV(hue * h, MathHelper.Clamp(sat * s, 0, 1), MathHelper.Clamp(val * v, 0, 1), c.A / 255f);
        }

        /// <summary>h, s, v and a in 0..1.</summary>
        public static Color ColorFromHSV(float h, float s, float v, float a = 1)
        {
            h = (h - (float)Math.Floor(h)) * 6;
            int i = (int)h % 6;
            float f = h - (float)Math.Floor(h);
            float p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            switch (i)
            {
                case 0: return new Color(v, t, p, a);
                case 1: return new Color(q, v, p, a);
                case 2: return new Color(p, v, t, a);
                case 3: return new Color(p, q, v, a);
                case 4: return new Color(t, p, v, a);
                default: return new Color(v, p, q, a);
            }
        }

        public static float GetHue(Color c)
        {
            float h, s, v;
            ToHSV(c, out h, out s, out v);
            return h;
        }

        public static byte GetHueAsByte(this Color c) { return (byte)Math.Min(255, (int)(GetHue(c) * 256)); }

        public static Color GetColourFromHueAsByte(this byte hue) { return ColorFromHSV(hue / 256f, 1, 1); }

        static void ToHSV(Color c, out float h, out float s, out float v)
        {
            float r = c.R / 255f, g = c.G / 255f, b = c.B / 255f;
            float max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), d = max - min;
            v = max;
            s = max > 0 ? d / max : 0;
            if (d == 0)
                h = 0;
            else if (max == r)
                h = ((g - b) / d + 6) % 6 / 6;
            else if (max == g)
                h = ((b - r) / d + 2) / 6;
            else
                h = ((r - g) / d + 4) / 6;
        }
    }

    public static class FileUtils
    {
        /// <summary>The path with either kind of separator turned into this platform's one.</summary>
        public static string GetCurrentPlatformPath(string path)
        {
            return path?.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }
    }

    public static class GnomicMath
    {
        /// <summary>The larger real root of a·x² + b·x + c = 0 (the linear root when a is 0, 0 when none).</summary>
        public static float SolveQuadratic(float a, float b, float c)
        {
            if (Math.Abs(a) < 1e-6f)
                return Math.Abs(b) < 1e-6f ? 0 : -c / b;
            float disc = b * b - 4 * a * c;
            if (disc < 0)
                return 0;
            float sq = (float)Math.Sqrt(disc);
            return Math.Max((-b + sq) / (2 * a), (-b - sq) / (2 * a));
        }
    }
}

namespace Gnomic.Util.ComponentModel
{
    /// <summary>Base for data classes the engine's editor shows field by field.</summary>
    public class EditableFieldsType
    {
    }
}
