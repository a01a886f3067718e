/*
 * Checks the settings store's defaults, writing and error reporting directly, against a fresh
 * temporary directory per test instance that Dispose removes. The boolean passed to Load decides
 * whether a missing file is written, and the one passed to Save decides whether a missing
 * directory is created.
 */
using System;
using System.IO;
using Xunit;

namespace VeldeRo.Launcher.Tests
{
    /// <summary>
    /// The store's rules and error paths, which the dialog would only show in a modal MessageBox.
    /// </summary>
    public sealed class GameSettingsStoreTests : IDisposable
    {
        /// <summary>
        /// A new GUID-named path for each test instance, so tests never see each other's files.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Only the second test creates the directory itself, through Save, so it may not exist
            // at this point.
            if (Directory.Exists(_directory))
            {
                Directory.Delete(_directory, true);
            }
        }

        [Fact]
        public void MissingFileGivesTheDefaultsAndIsWrittenOnlyWhenAsked()
        {
            Directory.CreateDirectory(_directory);
            GameSettingsStore store = new GameSettingsStore(_directory);

            GameSettingsData data = store.Load(false);
            // The expected defaults: 1280 × 960, windowed, sound and music on, sound volume 28 and
            // music volume 30.
            Assert.Equal(new object[] { 1280, 960, false, true, true, 28, 30 },
                new object[] { data.Width, data.Height, data.Fullscreen, data.SoundEnabled, data.MusicEnabled, data.SoundVolume, data.MusicVolume });
            Assert.False(File.Exists(Path.Combine(_directory, "settings.ini")));

            store.Load(true);
            Assert.Contains("SoundVolume=28", File.ReadAllLines(Path.Combine(_directory, "settings.ini")));
        }

        [Fact]
        public void BrokenLinesAndMissingDirectoriesAreReported()
        {
            GameSettingsStore store = new GameSettingsStore(_directory);
            // With false, Save must fail on the missing directory instead of creating it.
            Assert.Throws<DirectoryNotFoundException>(delegate { store.Save(new GameSettingsData(), false); });
            store.Save(new GameSettingsData(), true);

            File.WriteAllText(Path.Combine(_directory, "settings.ini"), "Width=1920\nHeight=wide\n");
            InvalidDataException error = Assert.Throws<InvalidDataException>(delegate { store.Load(false); });
            Assert.Contains("строка 2", error.Message);
            // A line without an equals sign is also rejected.
            File.WriteAllText(Path.Combine(_directory, "settings.ini"), "Fullscreen\n");
            Assert.Throws<InvalidDataException>(delegate { store.Load(false); });
        }
    }
}
