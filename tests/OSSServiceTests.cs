using System.Text.Json;
using MELDAREL.models;
using MELDAREL.services;
using Xunit;

namespace MELDAREL.Tests;

// Drives the real OSSService against the S3 stand-in (stubs/, started by tests/run.sh),
// configured as the program configures it: a config.json in the program's folder.
public class OSSServiceTests : IDisposable
{
    /// <summary>
    /// This is a single file shared by every test; it is overwritten just before each new
    /// OSSService is created.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets a fresh directory.
    /// </summary>
    private readonly string _localDir = Directory.CreateTempSubdirectory().FullName;

    private static OSSService Service(string bucket = "jdoss", string serviceUrl = "http://127.0.0.1:4568", string customDomain = "")
    {
        var config = new OSSConfig { AccessKey = "S3RVER", SecretKey = "S3RVER", BucketName = bucket, ServiceUrl = serviceUrl, CustomDomain = customDomain };
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config));
        return new OSSService();
    }

    private string LocalFile(string relativePath, string content)
    {
        // relativePath may include subfolders, such as "Images/sub/b.txt", so the parent directory
        // is created first.
        string path = Path.Combine(_localDir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Only file keys are returned; subfolders in the listing are ignored.
    /// </summary>
    private static async Task<IEnumerable<string>> FileKeys(OSSService service, string prefix) =>
        (await service.ListObjectsByFolderAsync(prefix)).Files.Select(f => f.Key);

    // One more object than a listing page (1000) holds.
    private async Task UploadMoreThanAPage(OSSService service, string prefix)
    {
        string path = LocalFile("page.txt", "p");
        // The 1001 uploads run concurrently. The D4 format pads the keys from "0000.txt" to
        // "1000.txt".
        await Task.WhenAll(Enumerable.Range(0, 1001).Select(i => service.UploadFileAsync(path, $"{prefix}{i:D4}.txt")));
    }

    /// <summary>
    /// Only the local directory is removed; objects stay in the bucket.
    /// </summary>
    public void Dispose() => Directory.Delete(_localDir, true);

    [Fact]
    public async Task ListObjectsByFolder_PutsSubFoldersAndFilesApart_AndLeavesOutTheFolderMarker()
    {
        var service = Service();
        await service.CreateFolderAsync("list/", "docs");
        await service.UploadFileAsync(LocalFile("a.txt", "hello"), "list/docs/a.txt");
        await service.UploadFileAsync(LocalFile("b.txt", "b"), "list/docs/sub/b.txt");

        var (folders, files) = await service.ListObjectsByFolderAsync("list/docs/");

        // "sub/" is reported as a folder even though only an object beneath it exists. The
        // "list/docs/" marker made by CreateFolderAsync appears in neither list.
        Assert.Equal(new[] { "list/docs/sub/" }, folders);
        var file = Assert.Single(files);
        // Size 5 is the byte length of "hello".
        Assert.Equal(("list/docs/a.txt", (long?)5), (file.Key, file.Size));
        Assert.NotNull(file.LastModified);
    }

    [Fact]
    public async Task ListObjectsByFolder_ReadsEveryPageOfTheListing()
    {
        var service = Service();
        await UploadMoreThanAPage(service, "listpages/");
        // A count of 1001 shows the listing continued past its first page.
        Assert.Equal(1001, (await FileKeys(service, "listpages/")).Count());
    }

    [Fact]
    public async Task UploadFile_PutsTheFileUnderItsKey()
    {
        var service = Service();
        await service.UploadFileAsync(LocalFile("up.txt", "uploaded"), "upload/up.txt");
        Assert.Equal(new[] { "upload/up.txt" }, await FileKeys(service, "upload/"));
    }

    [Fact]
    public async Task UploadFolder_KeepsTheFolderName_AndReportsEachFile()
    {
        var service = Service();
        LocalFile("Images/a.txt", "a");
        LocalFile("Images/sub/b.txt", "b");
        var progress = new List<string>();

        // The prefix "folder" has no trailing '/', yet the keys come out as "folder/Images/…", so
        // the separator and the folder's own name are added.
        await service.UploadFolderAsync(Path.Combine(_localDir, "Images"), "folder", progress.Add);

        Assert.Equal(new[] { "folder/Images/a.txt" }, await FileKeys(service, "folder/Images/"));
        Assert.Equal(new[] { "folder/Images/sub/b.txt" }, await FileKeys(service, "folder/Images/sub/"));
        Assert.Equal(2, progress.Count);
        Assert.Contains("(2/2)", progress[1]);
    }

    [Fact]
    public async Task CreateFolder_MakesAFolderUnderTheCurrentPrefix()
    {
        var service = Service();
        await service.CreateFolderAsync("create/", "new");
        var (folders, files) = await service.ListObjectsByFolderAsync("create/");
        Assert.Equal(new[] { "create/new/" }, folders);
        Assert.Empty(files);
    }

    [Fact]
    public async Task DeleteObjects_RemovesAFolderWithAllUnderIt_AndASingleFile()
    {
        var service = Service();
        await service.CreateFolderAsync("delete/", "dir");
        await service.UploadFileAsync(LocalFile("x.txt", "x"), "delete/dir/sub/x.txt");
        await service.UploadFileAsync(LocalFile("f.txt", "f"), "delete/f.txt");
        await service.UploadFileAsync(LocalFile("keep.txt", "k"), "delete/keep.txt");

        // The folder entry must remove its marker and the nested "sub/x.txt"; keep.txt must
        // survive.
        await service.DeleteObjectsAsync(new List<OSSObjectItem>
        {
            new() { Key = "delete/dir/", IsFolder = true },
            new() { Key = "delete/f.txt" }
        });

        var (folders, files) = await service.ListObjectsByFolderAsync("delete/");
        Assert.Empty(folders);
        Assert.Equal(new[] { "delete/keep.txt" }, files.Select(f => f.Key));
    }

    [Fact]
    public async Task DownloadFile_WritesTheObjectToThePath()
    {
        var service = Service();
        await service.UploadFileAsync(LocalFile("src.txt", "内容 content"), "download/src.txt");
        string target = Path.Combine(_localDir, "copy.txt");

        await service.DownloadFileAsync("download/src.txt", target);

        // The non-ASCII text checks that the bytes round-trip unchanged.
        Assert.Equal("内容 content", File.ReadAllText(target));
    }

    [Fact]
    public async Task DownloadFolder_WritesEachFileUnderItsKey_AndSkipsTheFolderMarker()
    {
        var service = Service();
        await service.CreateFolderAsync("downfolder/", "d");
        await service.UploadFileAsync(LocalFile("a.txt", "a"), "downfolder/d/a.txt");
        await service.UploadFileAsync(LocalFile("b.txt", "b"), "downfolder/d/sub/b.txt");
        string target = Path.Combine(_localDir, "out");

        await service.DownloadFolderAsync("downfolder/d/", target);

        // Files land under their full key path inside the target, not relative to the downloaded
        // folder.
        Assert.Equal("a", File.ReadAllText(Path.Combine(target, "downfolder", "d", "a.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(target, "downfolder", "d", "sub", "b.txt")));
        // Exactly two files means the "downfolder/d/" marker was not written as a file.
        Assert.Equal(2, Directory.GetFiles(target, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public async Task DownloadFolder_ReadsEveryPageOfTheListing()
    {
        var service = Service();
        await UploadMoreThanAPage(service, "downpages/");
        string target = Path.Combine(_localDir, "out");

        await service.DownloadFolderAsync("downpages/", target);

        Assert.Equal(1001, Directory.GetFiles(Path.Combine(target, "downpages")).Length);
    }

    [Fact]
    public void GetPublicUrl_UsesTheCustomDomain_ElseThePathStyleWithTheBucket()
    {
        Assert.Equal("https://cdn.example.com/a/b.txt", Service(customDomain: "cdn.example.com/").GetPublicUrl("/a/b.txt"));
        // Without a custom domain, the URL is the service URL, then the bucket, then the key.
        Assert.Equal("http://127.0.0.1:4568/jdoss/a/b.txt", Service().GetPublicUrl("a/b.txt"));
    }

    [Fact]
    public void LoadConfig_WithoutConfigOrServiceUrl_LeavesTheServiceNotReady()
    {
        // With no config file at all, a new service must report not ready; the next line checks
        // the same for an empty service URL.
        File.Delete(ConfigPath);
        Assert.False(new OSSService().IsReady);
        Assert.False(Service(serviceUrl: "").IsReady);
    }

    [Fact]
    public async Task ListObjectsByFolder_WhenTheBucketDoesNotExist_Throws()
    {
        var service = Service(bucket: "no-such-bucket");
        // xUnit's ThrowsAsync matches the exact type, so the service must surface a plain
        // Exception here.
        await Assert.ThrowsAsync<Exception>(() => service.ListObjectsByFolderAsync(""));
    }
}
