namespace SpreadsheetEditor.Controls.Models
{
    /// <summary>A zero-based cell position; equal addresses compare and hash alike.</summary>
    public readonly record struct CellAddress(int Row, int Column)
    {
        /// <summary>The column's A1 letters: 0 is A, 25 is Z, 26 is AA.</summary>
        public static string ColumnToLetters(int column)
        {
            var letters = string.Empty;
            // Bijective base 26: each step takes the last letter, then moves to the next place.
            for (var n = column + 1; n > 0; n = (n - 1) / 26)
                letters = (char)('A' + (n - 1) % 26) + letters;
            return letters;
        }

        /// <summary>The zero-based column of A1 letters in any case. Throws on anything but A–Z.</summary>
        public static int LettersToColumn(string letters)
        {
            if (string.IsNullOrEmpty(letters))
                throw new ArgumentException("A column needs at least one letter.", nameof(letters));
            var n = 0;
            foreach (var ch in letters.ToUpperInvariant())
            {
                if (ch is < 'A' or > 'Z')
                    throw new ArgumentException($"'{letters}' is not a column.", nameof(letters));
                n = checked(n * 26 + (ch - 'A' + 1));
            }
            return n - 1;
        }
    }
}
