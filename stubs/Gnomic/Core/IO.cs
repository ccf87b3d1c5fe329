// Stand-in for the Gnomic engine's file and logging helpers: XML load/save with XmlSerializer,
// a per-user data folder, and a category-filtered logger that can also write a log file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;

namespace Gnomic.IO
{
    /// <summary>Most important first: a message is logged when its category is at or below Logger.LogCategory.</summary>
    public enum LogCategory
    {
        Error,
        ErrorFile,
        Startup,
        Status,
        Display,
    }

    [Flags]
    public enum LogOptions
    {
        None = 0,
        DumpToFile = 1,
    }

    public static class Logger
    {
        public static LogCategory LogCategory = LogCategory.Startup;
        private static string logFile;

        public static void Init(LogCategory c, LogOptions o)
        {
            LogCategory = c;
            logFile = (o & LogOptions.DumpToFile) != 0 ? ApplicationData.GetFullPath("log.txt") : null;
        }

        public static void Log(LogCategory c, string type, string msg)
        {
            if (c > LogCategory)
            {
                return;
            }
            string line = string.Format("{0:HH:mm:ss} [{1}] {2}: {3}", DateTime.Now, c, type, msg);
            Console.Error.WriteLine(line);
            if (logFile != null)
            {
                try
                {
                    File.AppendAllText(logFile, line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    public static class ApplicationData
    {
        /// <summary>file inside the user's data folder (created on first use).</summary>
        public static string GetFullPath(string file)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SquareHeroes");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, file);
        }
    }

    /// <summary>
    /// XmlSerializer with every settings class of the game and engine as extra types, so lists of
    /// base settings hold derived ones (written as xsi:type="ClassName"). Dictionaries are read and
    /// written as Item elements with Key and Value children.
    /// </summary>
    public static class XmlSerializerUtil
    {
        private static Type[] extraTypes;
        private static readonly Type[][] usableTypes = new Type[2][];
        private static readonly Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();
        private static readonly Dictionary<Type, XmlSerializer> contentSerializers = new Dictionary<Type, XmlSerializer>();
        private static XmlAttributeOverrides contentOverrides;

        public static T Load<T>(string path)
        {
            return LoadAbsolute<T>(Path.Combine(AppContext.BaseDirectory, path));
        }

        public static void Save<T>(string path, T obj)
        {
            SaveAbsolute(Path.Combine(AppContext.BaseDirectory, path), obj);
        }

        public static T LoadAbsolute<T>(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return (T)Read(typeof(T), stream);
            }
        }

        public static void SaveAbsolute<T>(string path, T obj)
        {
            using (FileStream stream = File.Create(path))
            {
                GetSerializer(typeof(T)).Serialize(stream, obj);
            }
        }

        /// <summary>
        /// content: read as the content pipeline does, which skips [ContentSerializerIgnore] members
        /// and reads the game's [XmlIgnore] ones.
        /// </summary>
        internal static object Read(Type type, Stream stream, bool content = false)
        {
            if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(Dictionary<,>))
            {
                return GetSerializer(type, content).Deserialize(stream);
            }
            Type[] kv = type.GetGenericArguments();
            IDictionary dict = (IDictionary)Activator.CreateInstance(type);
            foreach (XElement item in XDocument.Load(stream).Root.Elements("Item"))
            {
                dict.Add(ReadElement(kv[0], item.Element("Key")), ReadElement(kv[1], item.Element("Value")));
            }
            return dict;
        }

        private static object ReadElement(Type type, XElement element)
        {
            XmlSerializer serializer = new XmlSerializer(type, new XmlRootAttribute(element.Name.LocalName));
            using (var reader = element.CreateReader())
            {
                return serializer.Deserialize(reader);
            }
        }

        private static XmlSerializer GetSerializer(Type type, bool content = false)
        {
            lock (serializers)
            {
                Dictionary<Type, XmlSerializer> cache = content ? contentSerializers : serializers;
                XmlSerializer serializer;
                if (!cache.TryGetValue(type, out serializer))
                {
                    XmlAttributeOverrides overrides = content ? GetContentOverrides() : null;
                    try
                    {
                        serializer = new XmlSerializer(type, overrides, GetExtraTypes(), null, null);
                    }
                    catch (InvalidOperationException)
                    {
                        // One extra type XmlSerializer cannot handle spoils the set: keep only those it can.
                        int k = content ? 1 : 0;
                        usableTypes[k] = usableTypes[k] ?? GetExtraTypes().Where(t => CanSerialize(t, overrides)).ToArray();
                        serializer = new XmlSerializer(type, overrides, usableTypes[k], null, null);
                    }
                    cache[type] = serializer;
                }
                return serializer;
            }
        }

        private static XmlAttributeOverrides GetContentOverrides()
        {
            if (contentOverrides == null)
            {
                contentOverrides = new XmlAttributeOverrides();
                foreach (Type t in GetAssemblyTypes())
                {
                    foreach (MemberInfo m in t.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (m.IsDefined(typeof(ContentSerializerIgnoreAttribute), true))
                        {
                            contentOverrides.Add(t, m.Name, new XmlAttributes { XmlIgnore = true });
                        }
                        else if (t.Assembly != typeof(XmlSerializerUtil).Assembly && m.IsDefined(typeof(XmlIgnoreAttribute), true))
                        {
                            contentOverrides.Add(t, m.Name, new XmlAttributes());
                        }
                    }
                }
            }
            return contentOverrides;
        }

        private static IEnumerable<Type> GetAssemblyTypes()
        {
            Assembly game = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "SquareHeroesTypes");
            IEnumerable<Type> types = typeof(XmlSerializerUtil).Assembly.GetExportedTypes();
            if (game != null && game != typeof(XmlSerializerUtil).Assembly)
            {
                types = types.Concat(game.GetExportedTypes());
            }
            return types;
        }

        private static bool CanSerialize(Type t, XmlAttributeOverrides overrides)
        {
            try
            {
                new XmlSerializer(t, overrides);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>Concrete classes deriving from EntitySettings or editable data objects, in the game and stand-in assemblies.</summary>
        private static Type[] GetExtraTypes()
        {
            if (extraTypes == null)
            {
                extraTypes = GetAssemblyTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericType && t.GetConstructor(Type.EmptyTypes) != null
                    && (typeof(Gnomic.Entities.EntitySettings).IsAssignableFrom(t) || typeof(Gnomic.Entities.IEditableObject).IsAssignableFrom(t))).ToArray();
            }
            return extraTypes;
        }
    }
}
