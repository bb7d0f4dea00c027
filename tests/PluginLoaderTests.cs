/*
 * Tests GenericPluginLoader<ITestPlugin>.LoadPlugins against real folders on disk. The first test
 * fills a fresh temp folder with one good plugin assembly and three assemblies that must yield
 * nothing, then expects exactly one instance whose exact type is TestPlugin. The second test
 * expects null for a folder that does not exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using MuteApp;
using Xunit;

namespace MuteApp.Tests
{
    public interface ITestPlugin
    {
    }

    public class TestPlugin : ITestPlugin
    {
    }

    public class PluginLoaderTests
    {
        [Fact]
        public void LoadsTheImplementationsFoundInTheFolder()
        {
            // The Guid keeps each run's folder apart, so leftovers or parallel runs cannot add
            // extra plugins.
            var folder = Path.Combine(Path.GetTempPath(), "MuteApp.Tests-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            try
            {
                File.Copy(typeof(TestPlugin).Assembly.Location, Path.Combine(folder, "TestPlugin.dll"));
                // Beside it: a native DLL, a plugin built against another copy of the interface, and
                // one whose base class lies in an assembly that is not there. Each is passed over.
                File.WriteAllBytes(Path.Combine(folder, "native.dll"), new byte[] { 0x4D, 0x5A, 0, 0 });
                var other = Save(folder, "OtherContracts");
                // This interface has the same full name as ITestPlugin but lives in another
                // assembly, so a loader matching by type identity, not by name, must skip
                // OtherPlugin.
                var otherInterface = other.Item2.DefineType(typeof(ITestPlugin).FullName, TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract).CreateType();
                other.Item2.DefineType("OtherPlugin", TypeAttributes.Public, typeof(object), new[] { otherInterface }).CreateType();
                other.Item1.Save("OtherContracts.dll");
                // Missing is never saved, so Broken.dll refers to an assembly absent from the
                // folder.
                var missing = Save(folder, "Missing");
                var broken = Save(folder, "Broken");
                broken.Item2.DefineType("BrokenPlugin", TypeAttributes.Public, missing.Item2.DefineType("MissingBase", TypeAttributes.Public).CreateType(), new[] { typeof(ITestPlugin) }).CreateType();
                broken.Item1.Save("Broken.dll");

                var plugins = GenericPluginLoader<ITestPlugin>.LoadPlugins(folder);

                Assert.IsType<TestPlugin>(Assert.Single(plugins));
            }
            finally
            {
                // Runs even when an assertion fails; the true argument deletes the copied and
                // generated DLLs with the folder.
                Directory.Delete(folder, true);
            }
        }

        // A save-only dynamic assembly: written to the folder when saved, never loadable before.
        private static Tuple<AssemblyBuilder, ModuleBuilder> Save(string folder, string name)
        {
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, folder);
            // Giving the module the same file name that Save later receives puts module and
            // manifest in one file.
            return Tuple.Create(assembly, assembly.DefineDynamicModule(name, name + ".dll"));
        }

        [Fact]
        public void MissingFolderGivesNull()
        {
            Assert.Null(GenericPluginLoader<ITestPlugin>.LoadPlugins(Path.Combine(Path.GetTempPath(), "MuteApp.Tests-missing-" + Guid.NewGuid())));
        }
    }
}
