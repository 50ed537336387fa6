/*
 * Asks the user for text through the shared message box helper and returns null for any answer
 * other than Yes.
 */
using System.Windows.Forms;

namespace App.Dialogs
{
    internal static class InputPrompt
    {
        public static string Prompt(string title, string message)
        {
            var (dialogResult, text) = MessageBoxes.AskText(title, message, hasEyeButton: true);
            if (dialogResult != DialogResult.Yes)
            {
                return null;
            }
            return text;
        }
    }
}
