/*
 * Opens the real settings dialog on a temporary install directory and drives it only through its
 * controls, which it finds by type and by visible text. Controls are returned in depth-first
 * order, so the first NumericUpDown is the width and the first TrackBar is the sound volume. Most
 * tests show the form without a modal loop so that button clicks run. The unreadable-file test
 * uses ShowDialog, with a UI timer that closes any other open form, so that the error message does
 * not block the test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace VeldeRo.Launcher.Tests
{
    /// <summary>
    /// Drives the real dialog on a temporary install directory through its controls. The form is
    /// shown modeless so that button clicks run. Only the unreadable-settings test reaches its
    /// MessageBox, and a timer closes the box so that the test does not block.
    /// </summary>
    public sealed class SettingsFormTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID-named directory per test. It is created in the constructor and deleted
        /// recursively in Dispose, so a settings file never carries over between tests.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public SettingsFormTests()
        {
            Directory.CreateDirectory(_directory);
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        private string SettingsPath
        {
            get { return Path.Combine(_directory, "settings.ini"); }
        }

        [Fact]
        public void StoredValuesAppearAndSaveWritesTheEdits()
        {
            // The blank line and the unknown key must be tolerated, and the missing MusicEnabled
            // must fall back to its default of true.
            File.WriteAllText(SettingsPath, "Width=1600\nHeight=900\n\nUnknown=1\nFullscreen=True\nSoundEnabled=False\nSoundVolume=12\nMusicVolume=7\n");
            using (SettingsForm form = Open())
            {
                // The list shows the stored size with a suffix marking it as current, even when
                // the size is not one of its usual entries.
                Assert.Equal("1600 × 900 · текущее", All<ComboBox>(form).Single().Text);
                Assert.Equal(new decimal[] { 1600, 900 }, All<NumericUpDown>(form).Select(input => input.Value));
                Assert.True(Check(form, "Полноэкранный режим").Checked);
                Assert.False(Check(form, "Звуки игры").Checked);
                Assert.True(Check(form, "Музыка").Checked);
                Assert.Equal(new[] { 12, 7 }, All<TrackBar>(form).Select(slider => slider.Value));
                // The volume labels show the value out of the maximum of 30.
                Assert.Equal(new[] { "12 / 30", "7 / 30" }, VolumeLabels(form));

                All<NumericUpDown>(form).First().Value = 1920;
                Check(form, "Звуки игры").Checked = true;
                Click(form, "Сохранить");
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }

            // The save writes all seven keys in a fixed order, fills in MusicEnabled, and drops
            // the unknown key and the blank line.
            Assert.Equal(
                new[] { "Width=1920", "Height=900", "Fullscreen=True", "SoundEnabled=True", "MusicEnabled=True", "SoundVolume=12", "MusicVolume=7" },
                File.ReadAllLines(SettingsPath));
        }

        [Fact]
        public void CancelWritesNothing()
        {
            using (SettingsForm form = Open())
            {
                All<NumericUpDown>(form).First().Value = 1920;
                Click(form, "Отмена");
                Assert.Equal(DialogResult.Cancel, form.DialogResult);
            }

            // Cancel must not create the file even after an edit.
            Assert.False(File.Exists(SettingsPath));
        }

        [Fact]
        public void AStoredValueOutOfRangeIsReportedAndTheDialogClosesWhenShown()
        {
            // A width of 100 is out of range, so loading fails and the dialog must report it
            // rather than show the controls.
            File.WriteAllText(SettingsPath, "Width=100\n");
            bool reported = false;
            // A Windows Forms timer ticks on the UI thread while the modal loops run, so it can
            // close the message form from inside the dialog.
            using (Timer dismiss = new Timer { Interval = 200 })
            {
                dismiss.Tick += delegate
                {
                    // The first open form that is not the settings dialog is taken to be the error
                    // message.
                    Form message = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !(form is SettingsForm));
                    if (message != null)
                    {
                        reported = true;
                        message.Close();
                    }
                };
                dismiss.Start();
                using (SettingsForm form = new SettingsForm(_directory))
                {
                    Assert.Equal(DialogResult.Cancel, form.ShowDialog());
                }
            }

            Assert.True(reported);
            // The rejected file must be left exactly as written.
            Assert.Equal("Width=100\n", File.ReadAllText(SettingsPath));
        }

        [Fact]
        public void ResetRestoresTheDefaults()
        {
            File.WriteAllText(SettingsPath, "Width=1920\nHeight=1080\nFullscreen=True\nSoundEnabled=False\nMusicEnabled=False\nSoundVolume=3\nMusicVolume=4\n");
            using (SettingsForm form = Open())
            {
                // Reset must restore the same defaults that the store gives for a missing file,
                // and must enable both sliders again.
                Click(form, "Сбросить");

                Assert.Equal("1280 × 960 · текущее", All<ComboBox>(form).Single().Text);
                Assert.Equal(new decimal[] { 1280, 960 }, All<NumericUpDown>(form).Select(input => input.Value));
                Assert.False(Check(form, "Полноэкранный режим").Checked);
                Assert.True(Check(form, "Звуки игры").Checked && Check(form, "Музыка").Checked);
                Assert.Equal(new[] { 28, 30 }, All<TrackBar>(form).Select(slider => slider.Value));
                Assert.True(All<TrackBar>(form).All(slider => slider.Enabled));
                Assert.Equal(new[] { "28 / 30", "30 / 30" }, VolumeLabels(form));
            }
        }

        [Fact]
        public void ChoosingAListEntryFillsWidthAndHeight()
        {
            using (SettingsForm form = Open())
            {
                ComboBox list = All<ComboBox>(form).Single();
                // FindIndex returns -1 when no entry starts with this size, and an index of -1
                // would leave the fields unchanged, so the assertion below would then fail.
                list.SelectedIndex = list.Items.Cast<object>().ToList().FindIndex(item => item.ToString().StartsWith("1920 × 1080"));

                Assert.Equal(new decimal[] { 1920, 1080 }, All<NumericUpDown>(form).Select(input => input.Value));
            }
        }

        [Fact]
        public void MonitorButtonTakesTheScreenSize()
        {
            Rectangle desktop = Screen.PrimaryScreen.Bounds;
            using (SettingsForm form = Open())
            {
                // The width is set to 7000 first, so the assertion proves that the button replaced
                // it with the primary screen's size.
                All<NumericUpDown>(form).First().Value = 7000;
                Click(form, "Разрешение монитора");

                Assert.Equal(new decimal[] { desktop.Width, desktop.Height }, All<NumericUpDown>(form).Select(input => input.Value));
                // StartsWith is used because the list entry may carry a suffix after the size.
                Assert.StartsWith(desktop.Width + " × " + desktop.Height, All<ComboBox>(form).Single().Text);
            }
        }

        [Fact]
        public void AudioBoxesDisableTheirSlidersAndSlidersUpdateTheirLabels()
        {
            using (SettingsForm form = Open())
            {
                List<TrackBar> sliders = All<TrackBar>(form).ToList();
                Check(form, "Звуки игры").Checked = false;
                // Each check box disables only its own slider: sound first, then music.
                Assert.Equal(new[] { false, true }, sliders.Select(slider => slider.Enabled));
                Check(form, "Музыка").Checked = false;
                Assert.False(sliders[1].Enabled);

                // A slider still updates its label while it is disabled.
                sliders[0].Value = 5;
                sliders[1].Value = 9;
                Assert.Equal(new[] { "5 / 30", "9 / 30" }, VolumeLabels(form));
            }
        }

        /// <summary>
        /// Show instead of ShowDialog, because PerformClick only acts on a visible button and a
        /// modal loop would block the test.
        /// </summary>
        private SettingsForm Open()
        {
            SettingsForm form = new SettingsForm(_directory);
            form.Show();
            return form;
        }

        /// <summary>
        /// Walks the control tree depth-first in Controls order, so results follow the dialog's
        /// layout and nested panels are searched too.
        /// </summary>
        private static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T)
                {
                    yield return (T)child;
                }

                foreach (T nested in All<T>(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Single throws if no check box, or more than one, has this text, which catches a
        /// duplicated or renamed control.
        /// </summary>
        private static CheckBox Check(Control form, string text)
        {
            return All<CheckBox>(form).Single(box => box.Text == text);
        }

        private static void Click(Control form, string text)
        {
            All<Button>(form).Single(button => button.Text == text).PerformClick();
        }

        private static IEnumerable<string> VolumeLabels(Control form)
        {
            // The labels are selected by their " / 30" suffix, so any other label with that ending
            // would be counted as well.
            return All<Label>(form).Select(label => label.Text).Where(text => text.EndsWith(" / 30")).ToList();
        }
    }
}
