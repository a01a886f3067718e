namespace VeldeRo.Launcher
{
    /// <summary>
    /// One settings record as the dialog edits it. A new record holds the defaults that the
    /// dialog's Reset restores, so a missing settings file and a reset give the same values.
    /// </summary>
    public sealed class GameSettingsData
    {
        public GameSettingsData()
        {
            Width = 1280;
            Height = 960;
            Fullscreen = false;
            SoundEnabled = true;
            MusicEnabled = true;
            SoundVolume = 28;
            MusicVolume = 30;
        }

        public int Width { get; set; }

        public int Height { get; set; }

        public bool Fullscreen { get; set; }

        public bool SoundEnabled { get; set; }

        public bool MusicEnabled { get; set; }

        public int SoundVolume { get; set; }

        public int MusicVolume { get; set; }
    }
}
