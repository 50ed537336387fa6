/*
 * Shows an image in a modal, resizable dark window that closes when the image is clicked.
 */
namespace App.Dialogs;

static class ImagePreviewDialog
{
    
    public static void ShowImagePreview(Image image, Form? owner = null)
    {
        using Form previewForm = new()
        {
            Text            = Strings.Br(),
            BackColor       = Color.FromArgb(10, 15, 30),
            StartPosition   = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.Sizable,
            MaximizeBox     = true,
            MinimizeBox     = false,
            Size            = new System.Drawing.Size(
                                Math.Min(image.Width  + 40, 900),
                                Math.Min(image.Height + 40, 500))
        };

        PictureBox pictureBox = new()
        {
            Dock      = DockStyle.Fill,
            Image     = image,
            SizeMode  = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };
        previewForm.Controls.Add(pictureBox);

        // Close on click anywhere
        pictureBox.Click += (_, _) => previewForm.Close();

        // Blocks until the window closes, after which the using declaration disposes the form.
        previewForm.ShowDialog(owner);
    }
}
