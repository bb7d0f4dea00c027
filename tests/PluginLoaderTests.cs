using System;
using System.IO;
using System.Linq;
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
            var folder = Path.Combine(Path.GetTempPath(), "MuteApp.Tests-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            try
            {
                File.Copy(typeof(TestPlugin).Assembly.Location, Path.Combine(folder, "TestPlugin.dll"));

                var plugins = GenericPluginLoader<ITestPlugin>.LoadPlugins(folder);

                Assert.IsType<TestPlugin>(Assert.Single(plugins));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void MissingFolderGivesNull()
        {
            Assert.Null(GenericPluginLoader<ITestPlugin>.LoadPlugins(Path.Combine(Path.GetTempPath(), "MuteApp.Tests-missing-" + Guid.NewGuid())));
        }
    }
}
