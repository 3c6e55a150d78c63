/*
 * Shows a Windows Forms folder picker that starts at the given directory only when it is non-blank
 * and exists. It returns the chosen path, or null unless the user confirms with OK.
 */
using System.IO;
using System.Windows.Forms;

namespace DSATray
{
    public class DirectorySelector
    {
        public string GetDirectory(string currentSelectedDirectory)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                if (!string.IsNullOrWhiteSpace(currentSelectedDirectory) && Directory.Exists(currentSelectedDirectory))
                {
                    dialog.SelectedPath = currentSelectedDirectory;
                }

                var result = dialog.ShowDialog();

                return result == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}
