/*
 * Data shapes shared by the windows and OSSService. OSSConfig is the exact shape written to and
 * read from config.json: property names are the JSON keys, and keys missing from the file default
 * to empty strings. OSSObjectItem describes one listed entry: Key is the full object key, and
 * IsFolder chooses between single-object delete and prefix delete in DeleteObjectsAsync.
 */
using System.ComponentModel;

namespace MELDAREL.models;

public class OSSConfig
{
    public string AccessKey { get; set; } = "";
    public string SecretKey { get; set; } = "";
    public string BucketName { get; set; } = "";
    public string ServiceUrl { get; set; } = "";
    public string CustomDomain { get; set; } = "";
}

public class OSSObjectItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    public string Key { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public bool IsFolder { get; set; }
    public long? Size { get; set; }
    public DateTime? LastModified { get; set; }
    public string Icon { get; set; } = string.Empty; // 图标属性
}
