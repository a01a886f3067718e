/*
 * A fixed-size modal dialog that edits the game's screen and audio settings, read from and written
 * through a GameSettingsStore for one install directory. The constructor lays out every control at
 * absolute positions, wires the handlers and then calls LoadSettings to fill them. While the form
 * sets controls itself, in loading or reset, the _loading flag stops ResolutionChanged from
 * rewriting the width and height inputs. Picking a combo entry or the monitor button only copies a
 * size into those inputs, and SaveClick saves what the inputs hold, not the combo selection. Save
 * sets DialogResult to OK only after the store accepts the data; the cancel button closes with
 * Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VeldeRo.Launcher
{
    public sealed class SettingsForm : Form
    {
        /// <summary>
        /// Palette shared by the form and its static control factories; Gold and GoldLight style
        /// only the primary button.
        /// </summary>
        private static readonly Color Gold = Color.FromArgb(215, 165, 0);
        private static readonly Color GoldLight = Color.FromArgb(255, 216, 74);
        private static readonly Color TextDark = Color.FromArgb(42, 39, 34);
        private static readonly Color TextMuted = Color.FromArgb(126, 116, 99);
        private static readonly Color Surface = Color.FromArgb(251, 249, 244);

        /// <summary>
        /// Combo box item for one width and height pair; the combo shows its ToString, such as
        /// "1920 × 1080 · монитор". Note has a public setter so AddResolution can tag an entry that
        /// is already listed.
        /// </summary>
        private sealed class ResolutionOption
        {
            public ResolutionOption(int width, int height, string note)
            {
                Width = width;
                Height = height;
                Note = note;
            }

            public int Width { get; private set; }

            public int Height { get; private set; }

            public string Note { get; set; }

            public override string ToString()
            {
                // A blank note adds no suffix, so 1024 by 768 shows as "1024 × 768".
                string suffix = string.IsNullOrWhiteSpace(Note) ? string.Empty : " · " + Note;
                return Width + " × " + Height + suffix;
            }
        }

        private readonly GameSettingsStore _store;
        /// <summary>
        /// Kept sorted and in step with the combo items; BuildResolutionList clears and refills
        /// both together.
        /// </summary>
        private readonly List<ResolutionOption> _resolutions = new List<ResolutionOption>();
        private readonly ComboBox _resolutionBox;
        private readonly NumericUpDown _widthInput;
        private readonly NumericUpDown _heightInput;
        private readonly CheckBox _fullscreenCheck;
        private readonly CheckBox _soundCheck;
        private readonly CheckBox _musicCheck;
        private readonly TrackBar _soundVolume;
        private readonly TrackBar _musicVolume;
        private readonly Label _soundValue;
        private readonly Label _musicValue;
        /// <summary>
        /// True while the form fills controls itself; ResolutionChanged returns early, so a
        /// programmatic selection does not overwrite width and height that were just set.
        /// </summary>
        private bool _loading;

        public SettingsForm(string installDirectory)
        {
            // The store is created first because the path label below reads
            // _store.InstallDirectory.
            _store = new GameSettingsStore(installDirectory);

            Text = "Настройки VeldeRo — Windows 7";
            ClientSize = new Size(620, 545);
            // Pinning the minimum and maximum to the same size stops the dialog from being
            // resized.
            MinimumSize = Size;
            MaximumSize = Size;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Surface;
            ForeColor = TextDark;
            Font = Win7Ui.CreateFont(9F, FontStyle.Regular);
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;

            Label title = NewLabel("Настройки игры", 24, 20, 300, 32, TextDark, 18F, FontStyle.Bold);
            Controls.Add(title);
            // AutoEllipsis cuts a long install path to the label's 568 pixel width.
            Label path = NewLabel(_store.InstallDirectory, 26, 55, 568, 18, TextMuted, 8F, FontStyle.Regular);
            path.AutoEllipsis = true;
            Controls.Add(path);

            Panel card = new Panel
            {
                Left = 24,
                Top = 86,
                Width = 572,
                Height = 370,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(card);

            card.Controls.Add(NewLabel("Экран", 20, 17, 180, 26, TextDark, 14F, FontStyle.Bold));
            card.Controls.Add(NewLabel("Разрешение", 20, 54, 180, 18, TextMuted, 8.5F, FontStyle.Bold));

            // DropDownList allows picking only listed items, so SelectedItem is either a
            // ResolutionOption or null.
            _resolutionBox = new ComboBox
            {
                Left = 20,
                Top = 76,
                Width = 330,
                Height = 30,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.System
            };
            _resolutionBox.SelectedIndexChanged += ResolutionChanged;
            card.Controls.Add(_resolutionBox);

            Button nativeMode = NewButton("Разрешение монитора", 365, 75, 180, 32, false);
            nativeMode.Click += NativeResolutionClick;
            card.Controls.Add(nativeMode);

            card.Controls.Add(NewLabel("Ширина", 20, 119, 130, 18, TextMuted, 8.5F, FontStyle.Bold));
            card.Controls.Add(NewLabel("Высота", 177, 119, 130, 18, TextMuted, 8.5F, FontStyle.Bold));

            // These ranges are why ResolutionChanged and NativeResolutionClick cap sizes at
            // Maximum: a larger value would make the Value setter throw.
            _widthInput = NewNumberInput(20, 141, 145, 640, 7680);
            _heightInput = NewNumberInput(177, 141, 145, 480, 4320);
            card.Controls.Add(_widthInput);
            card.Controls.Add(_heightInput);

            _fullscreenCheck = new CheckBox
            {
                Left = 365,
                Top = 145,
                Width = 180,
                Height = 24,
                Text = "Полноэкранный режим",
                ForeColor = TextDark
            };
            card.Controls.Add(_fullscreenCheck);

            Panel divider = new Panel
            {
                Left = 20,
                Top = 190,
                Width = 525,
                Height = 1,
                BackColor = Color.FromArgb(232, 226, 215)
            };
            card.Controls.Add(divider);

            card.Controls.Add(NewLabel("Звук и музыка", 20, 207, 230, 26, TextDark, 14F, FontStyle.Bold));

            _soundCheck = new CheckBox
            {
                Left = 20,
                Top = 244,
                Width = 120,
                Height = 24,
                Text = "Звуки игры",
                ForeColor = TextDark
            };
            // Both checkboxes share this handler, which only enables or disables the matching
            // slider; a disabled slider keeps its value, and that value is still saved.
            _soundCheck.CheckedChanged += ToggleAudioControls;
            card.Controls.Add(_soundCheck);

            _soundVolume = NewVolumeSlider(142, 237);
            _soundVolume.ValueChanged += VolumeChanged;
            card.Controls.Add(_soundVolume);

            // The placeholder text is replaced by UpdateVolumeLabels once LoadSettings succeeds.
            _soundValue = NewLabel("0 / 30", 480, 245, 65, 20, TextMuted, 8.5F, FontStyle.Regular);
            _soundValue.TextAlign = ContentAlignment.MiddleRight;
            card.Controls.Add(_soundValue);

            _musicCheck = new CheckBox
            {
                Left = 20,
                Top = 302,
                Width = 120,
                Height = 24,
                Text = "Музыка",
                ForeColor = TextDark
            };
            _musicCheck.CheckedChanged += ToggleAudioControls;
            card.Controls.Add(_musicCheck);

            _musicVolume = NewVolumeSlider(142, 295);
            _musicVolume.ValueChanged += VolumeChanged;
            card.Controls.Add(_musicVolume);

            _musicValue = NewLabel("0 / 30", 480, 303, 65, 20, TextMuted, 8.5F, FontStyle.Regular);
            _musicValue.TextAlign = ContentAlignment.MiddleRight;
            card.Controls.Add(_musicValue);

            Button reset = NewButton("Сбросить", 24, 478, 112, 40, false);
            reset.Click += ResetClick;
            Controls.Add(reset);

            Button cancel = NewButton("Отмена", 322, 478, 126, 40, false);
            // With a DialogResult set, this button closes the modal dialog without a handler; the
            // save button has none, so a failed save leaves the dialog open.
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            Button save = NewButton("Сохранить", 460, 478, 136, 40, true);
            save.Click += SaveClick;
            Controls.Add(save);

            // Enter triggers the save button's Click and Esc the cancel button.
            AcceptButton = save;
            CancelButton = cancel;
            // Called last because it writes to every control created above.
            LoadSettings();
        }

        /// <summary>
        /// A stored value outside an input's range (width 640–7680, height 480–4320, volume 0–30)
        /// makes the Value setter throw. The error is shown, and the dialog closes as it loads instead
        /// of opening with partial data; closing in the constructor would dispose the form before the
        /// caller's ShowDialog.
        /// </summary>
        private void LoadSettings()
        {
            _loading = true;
            try
            {
                GameSettingsData data = _store.Load(false);
                // The stored size is added to the list as "текущее" and selected; under _loading
                // that selection leaves the inputs alone, so the next two lines set them directly.
                BuildResolutionList(data.Width, data.Height);
                _widthInput.Value = data.Width;
                _heightInput.Value = data.Height;
                _fullscreenCheck.Checked = data.Fullscreen;
                _soundCheck.Checked = data.SoundEnabled;
                _musicCheck.Checked = data.MusicEnabled;
                _soundVolume.Value = data.SoundVolume;
                _musicVolume.Value = data.MusicVolume;
                // CheckedChanged and ValueChanged fire only on a change, so a stored value equal
                // to a control's default raises no event; these explicit calls bring the sliders
                // and labels in line in every case.
                UpdateAudioControls();
                UpdateVolumeLabels();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Load += delegate { Close(); };
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Fills the combo with eight fixed sizes plus the primary monitor and the given current
        /// size, without duplicates, sorted, and selects the current size. For a 1920 by 1080
        /// current size on a 1920 by 1080 monitor, the fixed entry is tagged "монитор" and then
        /// "текущее", and shows as "1920 × 1080 · текущее".
        /// </summary>
        private void BuildResolutionList(int currentWidth, int currentHeight)
        {
            _resolutions.Clear();
            AddResolution(800, 600, string.Empty);
            AddResolution(1024, 768, string.Empty);
            AddResolution(1280, 720, string.Empty);
            AddResolution(1280, 960, string.Empty);
            AddResolution(1366, 768, string.Empty);
            AddResolution(1600, 900, string.Empty);
            AddResolution(1920, 1080, string.Empty);
            AddResolution(2560, 1440, string.Empty);

            // Only the primary screen's full bounds are used, taskbar included.
            Rectangle desktop = Screen.PrimaryScreen.Bounds;
            AddResolution(desktop.Width, desktop.Height, "монитор");
            // Added last so its note wins over "монитор" for the same size; a size under 640 by
            // 480 is dropped, and then nothing ends up selected.
            AddResolution(currentWidth, currentHeight, "текущее");

            // Orders by width, then height: 1280 × 720 comes before 1280 × 960.
            _resolutions.Sort(delegate(ResolutionOption left, ResolutionOption right)
            {
                int byWidth = left.Width.CompareTo(right.Width);
                return byWidth == 0 ? left.Height.CompareTo(right.Height) : byWidth;
            });

            _resolutionBox.Items.Clear();
            foreach (ResolutionOption option in _resolutions)
            {
                _resolutionBox.Items.Add(option);
            }

            // Setting SelectedItem raises SelectedIndexChanged, so ResolutionChanged runs unless
            // _loading is set; a null match clears the selection.
            _resolutionBox.SelectedItem = _resolutions.FirstOrDefault(
                delegate(ResolutionOption item) { return item.Width == currentWidth && item.Height == currentHeight; });
        }

        /// <summary>
        /// Skips sizes below the inputs' 640 by 480 minimums and never adds a duplicate pair; for a
        /// pair already listed, a non-blank note replaces the earlier one and a blank note keeps
        /// it.
        /// </summary>
        private void AddResolution(int width, int height, string note)
        {
            if (width < 640 || height < 480)
            {
                return;
            }

            ResolutionOption existing = _resolutions.FirstOrDefault(
                delegate(ResolutionOption item) { return item.Width == width && item.Height == height; });
            if (existing == null)
            {
                _resolutions.Add(new ResolutionOption(width, height, note));
            }
            else if (!string.IsNullOrWhiteSpace(note))
            {
                existing.Note = note;
            }
        }

        private void ResolutionChanged(object sender, EventArgs e)
        {
            if (_loading)
            {
                return;
            }

            ResolutionOption selected = _resolutionBox.SelectedItem as ResolutionOption;
            if (selected != null)
            {
                // Math.Min keeps the value within the inputs: a 8192 by 4608 monitor entry becomes
                // 7680 by 4320.
                _widthInput.Value = Math.Min(_widthInput.Maximum, selected.Width);
                _heightInput.Value = Math.Min(_heightInput.Maximum, selected.Height);
            }
        }

        private void NativeResolutionClick(object sender, EventArgs e)
        {
            Rectangle desktop = Screen.PrimaryScreen.Bounds;
            _widthInput.Value = Math.Min(_widthInput.Maximum, desktop.Width);
            _heightInput.Value = Math.Min(_heightInput.Maximum, desktop.Height);
            // Rebuilding with the capped size puts it in the list as "текущее" and selects it.
            // Since _loading is false, ResolutionChanged runs.
            BuildResolutionList((int)_widthInput.Value, (int)_heightInput.Value);
        }

        /// <summary>
        /// Puts the controls back to 1280 by 960, windowed, both sounds on, volumes 28 and 30.
        /// Nothing is written to the store until Save is clicked.
        /// </summary>
        private void ResetClick(object sender, EventArgs e)
        {
            _loading = true;
            try
            {
                _widthInput.Value = 1280;
                _heightInput.Value = 960;
                _fullscreenCheck.Checked = false;
                _soundCheck.Checked = true;
                _musicCheck.Checked = true;
                // The sliders' ValueChanged still updates the labels here; _loading only affects
                // ResolutionChanged.
                _soundVolume.Value = 28;
                _musicVolume.Value = 30;
                // Run after the inputs are set; with _loading on, the new selection does not touch
                // them again.
                BuildResolutionList(1280, 960);
                UpdateAudioControls();
                UpdateVolumeLabels();
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Collects the inputs, checkboxes and sliders into a GameSettingsData and hands it to the
        /// store. Setting DialogResult to OK closes the modal dialog; if building or saving throws,
        /// the message is shown and the dialog stays open for another try.
        /// </summary>
        private void SaveClick(object sender, EventArgs e)
        {
            try
            {
                GameSettingsData data = new GameSettingsData
                {
                    Width = (int)_widthInput.Value,
                    Height = (int)_heightInput.Value,
                    Fullscreen = _fullscreenCheck.Checked,
                    SoundEnabled = _soundCheck.Checked,
                    MusicEnabled = _musicCheck.Checked,
                    SoundVolume = _soundVolume.Value,
                    MusicVolume = _musicVolume.Value
                };
                _store.Save(data, false);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ToggleAudioControls(object sender, EventArgs e)
        {
            UpdateAudioControls();
        }

        private void UpdateAudioControls()
        {
            _soundVolume.Enabled = _soundCheck.Checked;
            _musicVolume.Enabled = _musicCheck.Checked;
        }

        private void VolumeChanged(object sender, EventArgs e)
        {
            UpdateVolumeLabels();
        }

        /// <summary>
        /// Each label is checked for null, so a call made before the constructor has assigned the
        /// labels leaves it alone.
        /// </summary>
        private void UpdateVolumeLabels()
        {
            if (_soundValue != null)
            {
                _soundValue.Text = _soundVolume.Value + " / 30";
            }

            if (_musicValue != null)
            {
                _musicValue.Text = _musicVolume.Value + " / 30";
            }
        }

        /// <summary>
        /// ThousandsSeparator off shows 1920 rather than 1,920.
        /// </summary>
        private static NumericUpDown NewNumberInput(int left, int top, int width, int minimum, int maximum)
        {
            return new NumericUpDown
            {
                Left = left,
                Top = top,
                Width = width,
                Height = 30,
                Minimum = minimum,
                Maximum = maximum,
                ThousandsSeparator = false
            };
        }

        /// <summary>
        /// The 0 to 30 range matches the "/ 30" labels; ticks fall every 5, arrow keys move by 1
        /// and Page Up or Page Down by 5.
        /// </summary>
        private static TrackBar NewVolumeSlider(int left, int top)
        {
            return new TrackBar
            {
                Left = left,
                Top = top,
                Width = 325,
                Height = 42,
                Minimum = 0,
                Maximum = 30,
                TickFrequency = 5,
                SmallChange = 1,
                LargeChange = 5
            };
        }

        private static Label NewLabel(string text, int left, int top, int width, int height, Color color, float fontSize, FontStyle fontStyle)
        {
            // A transparent background lets the white card or the form surface show behind the
            // text.
            return new Label
            {
                Text = text,
                Left = left,
                Top = top,
                Width = width,
                Height = height,
                ForeColor = color,
                BackColor = Color.Transparent,
                Font = Win7Ui.CreateFont(fontSize, fontStyle)
            };
        }

        /// <summary>
        /// Primary buttons are filled gold with no border; the others are white with a 1 pixel
        /// beige border.
        /// </summary>
        private static Button NewButton(string text, int left, int top, int width, int height, bool primary)
        {
            Button button = new Button
            {
                Text = text,
                Left = left,
                Top = top,
                Width = width,
                Height = height,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? GoldLight : Color.White,
                ForeColor = primary ? Color.FromArgb(42, 34, 12) : Color.FromArgb(81, 75, 62),
                Cursor = Cursors.Hand,
                Font = Win7Ui.CreateFont(9F, FontStyle.Bold)
            };
            button.FlatAppearance.BorderColor = primary ? Gold : Color.FromArgb(221, 214, 199);
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            return button;
        }
    }
}
