/*
 * Holds tuning values for a file-email view: a highlight brush, the pause after a keypress, the
 * minimum characters before searching and the result count, with the parameterless constructor
 * supplying yellow, 500 ms, 3 and 10.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media;

namespace IxreDex.Settings
{
    [ExcludeFromCodeCoverage]
    public class FileEmailSettings
    {
        public Brush BackgroundHighlightColor { get; set; }
        public int DelayBetweenKeypressMs { get; set; }
        public int MinCharactersSearchCount { get; set; }

        public int SearchTopCount { get; set; }

        /// <summary>
        /// Converts the millisecond delay to seconds, e.g. 500 gives 0.5.
        /// </summary>
        public double SearchTextBoxTimerIntervalInSeconds => DelayBetweenKeypressMs / 1000.0;

        public FileEmailSettings() : this(Brushes.Yellow, 500, 3, 10)
        {
        }

        public FileEmailSettings(Brush backgroundHighlightColor, int delayBetweenKeypressMs, int minCharactersSearchCount, int searchTopCount)
        {
            // Only the brush is validated; the three counts are stored as given.
            BackgroundHighlightColor = backgroundHighlightColor ?? throw new System.ArgumentNullException(nameof(backgroundHighlightColor));
            SearchTopCount = searchTopCount;
            DelayBetweenKeypressMs = delayBetweenKeypressMs;
            MinCharactersSearchCount = minCharactersSearchCount;
        }
    }
}
