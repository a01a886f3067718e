using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace VeldeRo.Launcher
{
    /// <summary>
    /// Keeps the settings in settings.ini in the install directory: a Key=Value line for each
    /// GameSettingsData property, named as the property. Values are written invariantly, so the
    /// file reads the same under any culture.
    /// </summary>
    public sealed class GameSettingsStore
    {
        public GameSettingsStore(string installDirectory)
        {
            InstallDirectory = Path.GetFullPath(installDirectory);
        }

        /// <summary>
        /// The full path, so the dialog shows where the settings are written.
        /// </summary>
        public string InstallDirectory { get; private set; }

        private string SettingsPath
        {
            get { return Path.Combine(InstallDirectory, "settings.ini"); }
        }

        /// <summary>
        /// A missing file gives the defaults, and writes them only when createIfMissing is set, so
        /// the dialog's call writes nothing before Save. Keys present override the defaults; blank
        /// lines and unknown keys are skipped. Values outside the dialog's ranges come back as
        /// stored, because the dialog reports those itself.
        /// </summary>
        public GameSettingsData Load(bool createIfMissing)
        {
            GameSettingsData data = new GameSettingsData();
            if (!File.Exists(SettingsPath))
            {
                if (createIfMissing)
                {
                    Save(data, true);
                }

                return data;
            }

            string[] lines = File.ReadAllLines(SettingsPath);
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index].Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                int separator = line.IndexOf('=');
                if (separator < 0)
                {
                    throw Unreadable(index, line, null);
                }

                PropertyInfo property = typeof(GameSettingsData).GetProperty(line.Substring(0, separator).Trim());
                if (property == null)
                {
                    continue;
                }

                try
                {
                    string value = line.Substring(separator + 1).Trim();
                    property.SetValue(data, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture), null);
                }
                catch (FormatException ex)
                {
                    throw Unreadable(index, line, ex);
                }
                catch (OverflowException ex)
                {
                    throw Unreadable(index, line, ex);
                }
            }

            return data;
        }

        /// <summary>
        /// Writes all seven keys. Without createDirectory the install directory must exist, so a
        /// wrong directory is reported instead of being created.
        /// </summary>
        public void Save(GameSettingsData data, bool createDirectory)
        {
            if (createDirectory)
            {
                Directory.CreateDirectory(InstallDirectory);
            }
            else if (!Directory.Exists(InstallDirectory))
            {
                throw new DirectoryNotFoundException("Папка игры не найдена: " + InstallDirectory);
            }

            StringBuilder text = new StringBuilder();
            foreach (PropertyInfo property in typeof(GameSettingsData).GetProperties())
            {
                text.Append(property.Name).Append('=')
                    .AppendLine(Convert.ToString(property.GetValue(data, null), CultureInfo.InvariantCulture));
            }

            File.WriteAllText(SettingsPath, text.ToString());
        }

        /// <summary>
        /// Names the file and the line, because the dialog shows only this message before it closes.
        /// </summary>
        private InvalidDataException Unreadable(int index, string line, Exception inner)
        {
            return new InvalidDataException(
                "Файл настроек " + SettingsPath + " повреждён: строка " + (index + 1) + " «" + line + "» не распознана.", inner);
        }
    }
}
