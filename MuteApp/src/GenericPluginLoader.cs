using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MuteApp
{
    public static class GenericPluginLoader<T>
    {
        public static String AssemblyDirectory
        {
            get
            {
                // CodeBase is a URI, so escaped characters such as %20 in the path must be
                // unescaped before it is used as a file path.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }


        /// <summary>
        /// Loads all instances of types in the specified directory which implement the specified interface.
        /// </summary>
        public static ICollection<T> LoadPlugins(String path)
        {
            // Filled in by GetPluginTypesInDirectory through ref; after the call it is never read
            // here.
            String[] dllFileNames = null;

            if (System.IO.Directory.Exists(path))
            {
                ICollection<Type> pluginTypes = GetPluginTypesInDirectory(path, ref dllFileNames);

                ICollection<T> plugins = new List<T>(pluginTypes.Count);
                foreach (Type type in pluginTypes)
                {
                    // Needs a public parameterless constructor; a type without one makes
                    // CreateInstance throw and stops the whole load.
                    T plugin = (T)Activator.CreateInstance(type);
                    plugins.Add(plugin);
                }

                return plugins;
            }

            // Null, not an empty collection, when the directory is missing, so callers must check
            // for null.
            return null;
        }

        private static ICollection<Type> GetPluginTypesInDirectory(String path, ref String[] dllFileNames)
        {
            dllFileNames = System.IO.Directory.GetFiles(path, "*.dll");
            ICollection<Assembly> assemblies = new List<Assembly>(dllFileNames.Length);
            foreach (string dllFileName in dllFileNames)
            {
                // A .dll in the folder that is not a managed assembly, or cannot be loaded, is
                // skipped, so the other plugins still load.
                try
                {
                    AssemblyName an = AssemblyName.GetAssemblyName(dllFileName);
                    Assembly assembly = Assembly.Load(an);
                    assemblies.Add(assembly);
                }
                catch (BadImageFormatException) { }
                catch (FileLoadException) { }
            }

            Type interfaceType = typeof(T);
            ICollection<Type> pluginTypes = new List<Type>();
            foreach (Assembly assembly in assemblies)
            {
                if (assembly != null)
                {
                    // GetTypes throws ReflectionTypeLoadException if a dependency of the assembly
                    // cannot be resolved; that assembly is skipped.
                    Type[] types;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException)
                    {
                        continue;
                    }

                    foreach (Type type in types)
                    {
                        // Only types that implement this very interface qualify; one built against a
                        // different copy of it could not be cast and is passed over.
                        if (!type.IsInterface && !type.IsAbstract && interfaceType.IsAssignableFrom(type))
                        {
                            pluginTypes.Add(type);
                        }
                    }
                }
            }

            return pluginTypes;
        }
    }
}
