/*
 * Browses a storage bucket as if it were a folder tree. It keeps the current key prefix, lists the
 * subfolders and files under it, and runs uploads, downloads, folder creation, deletion, URL
 * copying and in-place text editing through one shared OSSService. On load, the settings dialog
 * opens first if the service is not ready. Every change goes through RunAsync, which shows any
 * error and then lists the current prefix again. _currentPrefix is the one piece of shared state:
 * navigation changes it, and every upload and new folder is placed under it.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using MELDAREL.models;
using MELDAREL.services;

namespace MELDAREL;

public partial class MainWindow : Window
{
    private readonly OSSService _ossService = new OSSService();
    /// <summary>
    /// Empty means the bucket root; otherwise it is a listed folder key ending in '/', such as
    /// "list/docs/", so concatenating a file name yields a full key.
    /// </summary>
    private string _currentPrefix = "";

    public MainWindow()
    {
        InitializeComponent();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // 还没配置就先打开设置
        if (_ossService.IsReady || OpenSettings())
            await RefreshListAsync();
    }

    private bool OpenSettings()
    {
        var win = new SettingsWindow { Owner = this };
        // A cancelled dialog skips reloading the config and returns false, so callers also skip
        // the refresh.
        if (win.ShowDialog() != true) return false;
        _ossService.LoadConfig();
        return true;
    }

    private async Task RefreshListAsync()
    {
        TxtPath.Text = "当前路径: /" + _currentPrefix;
        try
        {
            var (folders, files) = await _ossService.ListObjectsByFolderAsync(_currentPrefix);
            // Folders come before files. A folder's name is its last segment: "list/docs/sub/"
            // trims to "list/docs/sub" and becomes "sub". A file's name drops the current prefix:
            // "list/docs/a.txt" under "list/docs/" becomes "a.txt".
            ListFiles.ItemsSource = folders
                .Select(f => new OSSObjectItem { Key = f, FileName = Path.GetFileName(f.TrimEnd('/')), IsFolder = true, Icon = "📁" })
                .Concat(files.Select(f => new OSSObjectItem { Key = f.Key, FileName = f.Key.Substring(_currentPrefix.Length), Size = f.Size, LastModified = f.LastModified, Icon = "📄" }))
                .ToList();
            TxtStatus.Text = $"{folders.Count} 个文件夹，{files.Count} 个文件";
        }
        catch (Exception ex)
        {
            // On failure the previous items stay in the list, although the path label above
            // already shows the new prefix.
            MessageBox.Show("加载列表失败: " + ex.Message, "错误");
        }
    }

    // 执行操作，出错就提示，完成后重新列出当前文件夹
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            MessageBox.Show("操作失败: " + ex.Message, "错误");
        }
        // The refresh runs after a failure too, so objects written or deleted before the error
        // still appear.
        await RefreshListAsync();
    }

    private OSSObjectItem? SelectedItem(bool fileOnly)
    {
        // With fileOnly, a selected folder counts as no selection; the caller gets null after the
        // hint is shown.
        if (ListFiles.SelectedItem is OSSObjectItem item && !(fileOnly && item.IsFolder)) return item;
        MessageBox.Show(fileOnly ? "请先选择一个文件" : "请先选择一项", "提示");
        return null;
    }

    private async void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        if (OpenSettings()) await RefreshListAsync();
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshListAsync();
    }

    private async void BtnUp_Click(object sender, RoutedEventArgs e)
    {
        string trimmed = _currentPrefix.TrimEnd('/');
        // "a/b/" trims to "a/b", whose last '/' is at index 1, giving "a/". "a/" trims to "a",
        // where the index is -1, giving "" (the root). At the root, "" stays "".
        _currentPrefix = trimmed.Substring(0, trimmed.LastIndexOf('/') + 1);
        await RefreshListAsync();
    }

    private async void ListFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ListFiles.SelectedItem is OSSObjectItem { IsFolder: true } item)
        {
            _currentPrefix = item.Key;
            await RefreshListAsync();
        }
    }

    private async void BtnUploadFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true };
        if (dialog.ShowDialog() != true) return;
        await RunAsync(async () =>
        {
            // Files upload one after another. An exception stops the remaining files, and RunAsync
            // reports it.
            foreach (string file in dialog.FileNames)
                await _ossService.UploadFileAsync(file, _currentPrefix + Path.GetFileName(file));
        });
    }

    private async void BtnUploadFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog() != true) return;
        // Progress messages go to the status bar, and the refresh afterwards replaces them with
        // the counts.
        await RunAsync(() => _ossService.UploadFolderAsync(dialog.FolderName, _currentPrefix, msg => TxtStatus.Text = msg));
    }

    private async void BtnCreateFolder_Click(object sender, RoutedEventArgs e)
    {
        string name = TxtNewFolder.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            MessageBox.Show("请输入文件夹名称", "提示");
            return;
        }
        await RunAsync(() => _ossService.CreateFolderAsync(_currentPrefix, name));
        // The box is cleared even when creation failed, because RunAsync catches the exception.
        TxtNewFolder.Clear();
    }

    private async void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        // All selected rows are included, and folders and files can be mixed; the service deletes
        // a folder with everything under its prefix.
        var items = ListFiles.SelectedItems.Cast<OSSObjectItem>().ToList();
        if (items.Count == 0) return;
        if (MessageBox.Show($"确定删除选中的 {items.Count} 项吗？", "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        await RunAsync(() => _ossService.DeleteObjectsAsync(items));
    }

    private async void BtnDownload_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedItem(false) is not { } item) return;
        // Folders download into a chosen local directory; single files go to a chosen file path.
        if (item.IsFolder)
        {
            var dialog = new OpenFolderDialog();
            if (dialog.ShowDialog() == true)
                await RunAsync(() => _ossService.DownloadFolderAsync(item.Key, dialog.FolderName));
        }
        else
        {
            var dialog = new SaveFileDialog { FileName = item.FileName };
            if (dialog.ShowDialog() == true)
                await RunAsync(() => _ossService.DownloadFileAsync(item.Key, dialog.FileName));
        }
    }

    private void BtnCopyUrl_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedItem(true) is not { } item) return;
        Clipboard.SetText(_ossService.GetPublicUrl(item.Key));
        TxtStatus.Text = "已复制链接";
    }

    private async void BtnEdit_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedItem(true) is not { } item) return;
        await RunAsync(async () =>
        {
            // The object is downloaded to a temp file and shown in the editor. It is uploaded back
            // to the same key only when the editor returns true. The finally block removes the
            // temp file on cancel, success or exception.
            string tempPath = Path.GetTempFileName();
            try
            {
                await _ossService.DownloadFileAsync(item.Key, tempPath);
                var editor = new TextEditorWindow(item.FileName, File.ReadAllText(tempPath)) { Owner = this };
                if (editor.ShowDialog() != true) return;
                File.WriteAllText(tempPath, editor.FileContent);
                await _ossService.UploadFileAsync(tempPath, item.Key);
            }
            finally
            {
                File.Delete(tempPath);
            }
        });
    }
}
