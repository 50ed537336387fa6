using System.Windows.Forms;

namespace App.Dialogs
{
    internal static class InputPrompt
    {
        public static string Prompt(string title, string message)
        {
            (DialogResult dialogResult, string text) result = MessageBoxes.A(title, message, hasEyeButton: true);
            DialogResult dialogResult = result.dialogResult;
            string text = result.text;
            if (dialogResult != DialogResult.Yes)
            {
                return null;
            }
            return text;
        }
    }
}
