/*
 * Edits the storage connection settings kept in config.json next to the executable. On open, the
 * text boxes are filled from a passed-in OSSConfig or, failing that, from that file. Save requires
 * both keys, trims every field, writes indented JSON back to the same file and closes with
 * DialogResult true. Cancel closes with false. A caller showing the window modally can therefore
 * tell from the result whether the file was rewritten.
 */
using System.Text.Json;
using System.Windows;
using System.IO;
using MELDAREL.models;

namespace MELDAREL;

public partial class SettingsWindow : Window
{
    // 与 OSSService.LoadConfig 读取的位置一致：程序所在目录
    private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

    /// <summary>
    /// Passing a config skips the file entirely, even when config.json holds different values; the
    /// default null falls back to LoadFromLocal.
    /// </summary>
    public SettingsWindow(OSSConfig existingConfig = null)
    {
        InitializeComponent();
        
        // 如果传入传参进来，优先显示传参
        if (existingConfig != null)
        {
            TxtAK.Text = existingConfig.AccessKey;
            TxtSK.Text = existingConfig.SecretKey;
            TxtBucket.Text = existingConfig.BucketName;
            TxtUrl.Text = existingConfig.ServiceUrl;
            TxtDomain.Text = existingConfig.CustomDomain;
        }
        else
        {
            // 如果没有，就自动读取本地 config.json 填入
            LoadFromLocal();
        }
    }

    private void LoadFromLocal()
    {
        // Any read or parse error is swallowed and the text boxes stay empty, so a missing or
        // corrupt file simply opens a blank form.
        try
        {
            if (File.Exists(ConfigPath))
            {
                string json = File.ReadAllText(ConfigPath);
                var config = JsonSerializer.Deserialize<OSSConfig>(json);
                if (config != null)
                {
                    TxtAK.Text = config.AccessKey;
                    TxtSK.Text = config.SecretKey;
                    TxtBucket.Text = config.BucketName;
                    TxtUrl.Text = config.ServiceUrl;
                    TxtDomain.Text = config.CustomDomain;
                }
            }
        }
        catch { /* 忽略读取失败 */ }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Only the two keys are required; bucket, URL and domain may be blank, though
        // OSSService.LoadConfig treats a blank ServiceUrl as not configured.
        if (string.IsNullOrWhiteSpace(TxtAK.Text) || string.IsNullOrWhiteSpace(TxtSK.Text))
        {
            MessageBox.Show("请确保 AccessKey 和 SecretKey 已填写", "提示");
            return;
        }

        var config = new OSSConfig
        {
            AccessKey = TxtAK.Text.Trim(),
            SecretKey = TxtSK.Text.Trim(),
            BucketName = TxtBucket.Text.Trim(),
            ServiceUrl = TxtUrl.Text.Trim(),
            CustomDomain = TxtDomain.Text.Trim()
        };

        // DialogResult is set only after the write succeeds; if writing throws, the catch shows
        // the message and the window stays open for another try.
        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(config, options);
            File.WriteAllText(ConfigPath, json);

            this.DialogResult = true;
            this.Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("保存配置失败: " + ex.Message);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }
}
