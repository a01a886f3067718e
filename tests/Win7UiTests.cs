using System.Drawing;
using Xunit;

namespace VeldeRo.Launcher.Tests
{
    public sealed class Win7UiTests
    {
        /// <summary>
        /// Under Mono a Font keeps the FontFamily it was made from, so a disposed family breaks
        /// every measurement made with the font.
        /// </summary>
        [Fact]
        public void CreatedFontsKeepAUsableFamily()
        {
            using (Font font = Win7Ui.CreateFont(9F, FontStyle.Bold))
            {
                Assert.True(font.FontFamily.GetCellAscent(font.Style) > 0);
            }
        }
    }
}
