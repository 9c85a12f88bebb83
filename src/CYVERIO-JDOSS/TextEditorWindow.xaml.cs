/*
 * Modal text editor. On Save it copies the edited text into FileContent and closes with
 * DialogResult true. Cancel closes without setting it, so ShowDialog reports false and FileContent
 * stays empty.
 */
using System.Windows;

namespace MELDAREL;

public partial class TextEditorWindow : Window
{
    public string FileContent { get; set; } = string.Empty;

    public TextEditorWindow(string fileName, string content)
    {
        InitializeComponent();
        this.Title = "编辑: " + fileName;
        TxtContent.Text = content;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        this.FileContent = TxtContent.Text;
        this.DialogResult = true;
        this.Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
