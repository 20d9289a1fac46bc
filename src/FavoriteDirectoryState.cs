/*
 * Holds a list of favorite directory paths and the currently selected one; both start null, not
 * empty.
 */
using System.Collections.Generic;

namespace PDFNET
{
    public class FavoriteDirectoryState
    {
        public List<string>? FavoriteDirectories { get; set; }
        public string? SelectedDirectory { get; set; }

        public FavoriteDirectoryState()
        {
            FavoriteDirectories = null;
            SelectedDirectory = null;
        }
    }
}
