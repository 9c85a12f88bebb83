/*
 * Wraps an S3-compatible client for browsing and transferring objects in the single bucket named
 * in config.json. LoadConfig builds the client from that file and runs in the constructor. The
 * transfer methods first check IsReady and return without action, or with empty lists, when no
 * client exists, so a failed load makes them no-ops rather than errors. Folders are key prefixes
 * ending in '/': listing groups by that delimiter, new folders are empty marker objects, and
 * recursive delete and download list the whole prefix. Paged listings follow the continuation
 * token until none is returned.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using MELDAREL.models;
using System.IO;
using System.Text.Json;

namespace MELDAREL.services;

public class OSSService
{
    private AmazonS3Client _s3Client;
    private OSSConfig _config;

    public OSSService()
    {
        LoadConfig();
    }

    /// <summary>
    /// Can be called again after the settings file changes, and each call rebuilds the client. A
    /// missing file, null config, blank ServiceUrl or any exception clears _s3Client and returns
    /// false. A missing file or an exception leaves _config as it was.
    /// </summary>
    public bool LoadConfig()
    {
        try
        {
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            if (!File.Exists(configPath))
            {
                _s3Client = null; // 没配置就记得重置客户端，防止残留旧连接
                return false;
            }

            string json = File.ReadAllText(configPath);
            _config = JsonSerializer.Deserialize<OSSConfig>(json);

            if (_config == null || string.IsNullOrEmpty(_config.ServiceUrl))
            {
                _s3Client = null;
                return false;
            }

            // Path-style addressing puts the bucket in the URL path rather than the host, matching
            // the domain/bucket/key form GetPublicUrl builds when no custom domain is set.
            var cfg = new AmazonS3Config
            {
                ServiceURL = _config.ServiceUrl,
                ForcePathStyle = true,
                SignatureVersion = "2"
            };
            var credentials = new BasicAWSCredentials(_config.AccessKey, _config.SecretKey);
            _s3Client = new AmazonS3Client(credentials, cfg);
            return true;
        }
        catch (Exception)
        {
            _s3Client = null;
            return false;
        }
    }

    // 提供一个状态属性，方便 UI 判断
    public bool IsReady => _s3Client != null && _config != null;

    /// <summary>
    /// Lists one level under prefix. With Delimiter '/', deeper keys are folded into CommonPrefixes
    /// and returned as folder keys like 'docs/sub/', while Files holds only direct objects. prefix
    /// is used as-is, so it should be empty or end in '/'.
    /// </summary>
    public async Task<(List<string> Folders, List<(string Key, long? Size, DateTime? LastModified)> Files)> ListObjectsByFolderAsync(string prefix)
    {
        if (!IsReady) return (new List<string>(), new List<(string, long?, DateTime?)>());

        try
        {
            var folders = new List<string>();
            var files = new List<(string Key, long? Size, DateTime? LastModified)>();
            string? continuationToken = null;
            do
            {
                var request = new ListObjectsV2Request
                {
                    BucketName = _config.BucketName,
                    Prefix = prefix,
                    Delimiter = "/",
                    ContinuationToken = continuationToken
                };

                var response = await _s3Client.ListObjectsV2Async(request);

                folders.AddRange(response.CommonPrefixes ?? new List<string>());
                // Drops the folder's own marker (key equal to prefix) and any other key ending in
                // '/', so empty-folder markers never show up as files.
                files.AddRange((response.S3Objects ?? new List<S3Object>())
                    .Where(x => x.Key != prefix && !x.Key.EndsWith("/"))
                    .Select(x => (x.Key, (long?)x.Size, (DateTime?)x.LastModified)));
                continuationToken = response.NextContinuationToken;
            } while (!string.IsNullOrEmpty(continuationToken));

            return (folders, files);
        }
        catch (Exception ex)
        {
            // Callers receive a plain Exception carrying only the original message.
            throw new Exception(ex.Message);
        }
    }

    public async Task UploadFileAsync(string localPath, string objectKey)
    {
        if (!IsReady) return;
        // Backslashes in the key become '/', so a Windows-style relative path still maps to nested
        // folders; the body is read from the file at localPath.
        var putRequest = new PutObjectRequest
        {
            BucketName = _config.BucketName,
            Key = objectKey.Replace('\\', '/'),
            FilePath = localPath
        };
        await _s3Client.PutObjectAsync(putRequest);
    }

    public async Task UploadFolderAsync(string localPath, string targetPrefix, Action<string> progress)
    {
        if (!IsReady) return;

        // 获取本地文件夹自身的名字（例如 "Images"）
        string folderName = Path.GetFileName(localPath.TrimEnd(Path.DirectorySeparatorChar));

        // Example: localPath 'C:\data\Images\' gives folderName 'Images'; with targetPrefix 'docs'
        // the prefix becomes 'docs/Images/', and a file at 'sub\a.png' inside uploads as
        // 'docs/Images/sub/a.png'. An empty targetPrefix gives keys starting at 'Images/'.
        string newTargetPrefix = targetPrefix;
        if (!string.IsNullOrEmpty(newTargetPrefix) && !newTargetPrefix.EndsWith("/"))
            newTargetPrefix += "/";

        // 关键：将文件夹名拼接到目标路径后面
        newTargetPrefix += folderName + "/";

        // Only files are enumerated, so empty local subfolders produce no keys. Uploads run one at
        // a time, and an exception from any upload propagates and leaves the remaining files
        // unsent.
        string[] allFiles = Directory.GetFiles(localPath, "*.*", SearchOption.AllDirectories);
        int total = allFiles.Length;
        int current = 0;

        foreach (string filePath in allFiles)
        {
            current++;
            // 计算文件在文件夹内部的相对路径
            string relativePath = Path.GetRelativePath(localPath, filePath).Replace('\\', '/');

            progress?.Invoke($"正在上传 ({current}/{total}): {relativePath}");

            // 拼接：新父目录 + 文件夹名 + 内部相对路径
            await UploadFileAsync(filePath, newTargetPrefix + relativePath);
        }
    }

    public async Task CreateFolderAsync(string currentPrefix, string folderName)
    {
        if (!IsReady) return;
        // currentPrefix is concatenated directly, so it must be empty or end in '/'; for example,
        // 'docs/' and 'new' give 'docs/new/'. The empty body makes a zero-length marker that
        // listings show as a folder.
        string key = currentPrefix + (folderName.EndsWith("/") ? folderName : folderName + "/");
        var putRequest = new PutObjectRequest
        {
            BucketName = _config.BucketName,
            Key = key,
            ContentBody = ""
        };
        await _s3Client.PutObjectAsync(putRequest);
    }


    // 删除
    public async Task DeleteObjectsAsync(List<OSSObjectItem> items)
    {
        if (!IsReady) return;
        foreach (var item in items)
        {
            if (item.IsFolder)
            {
                // No delimiter here, so every key under the folder prefix, at any depth and
                // including its marker, is listed and then deleted one request at a time.
                string? continuationToken = null;
                do
                {
                    var request = new ListObjectsV2Request
                    {
                        BucketName = _config.BucketName,
                        Prefix = item.Key,
                        ContinuationToken = continuationToken
                    };
                    var listResp = await _s3Client.ListObjectsV2Async(request);
                    foreach (var s3Obj in listResp.S3Objects)
                    {
                        await _s3Client.DeleteObjectAsync(_config.BucketName, s3Obj.Key);
                    }
                    continuationToken = listResp.NextContinuationToken;
                } while (!string.IsNullOrEmpty(continuationToken));
            }
            else
            {
                await _s3Client.DeleteObjectAsync(_config.BucketName, item.Key);
            }
        }
    }

    // 下载
    public async Task DownloadFileAsync(string key, string path)
    {
        if (!IsReady) return;
        using var resp = await _s3Client.GetObjectAsync(_config.BucketName, key);
        // false means an existing file at path is overwritten rather than appended to.
        await resp.WriteResponseStreamToFileAsync(path, false, CancellationToken.None);
    }
    public string GetPublicUrl(string key)
    {
        if (_config == null) return "";
        // 1. 去掉末尾的斜杠
        string domain = (string.IsNullOrEmpty(_config.CustomDomain) ? _config.ServiceUrl : _config.CustomDomain)
                        .TrimEnd('/');

        // 2. 协议处理
        if (!domain.StartsWith("http")) domain = "https://" + domain;

        // 3. 如果配置了自定义域名，直接拼接
        if (!string.IsNullOrEmpty(_config.CustomDomain))
        {
            return domain + "/" + key.TrimStart('/');
        }

        // 4. 路径格式：domain + "/" + bucket + "/" + key
        return $"{domain}/{_config.BucketName}/{key.TrimStart('/')}";
    }

    public async Task DownloadFolderAsync(string prefix, string localBase)
    {
        if (!IsReady) return;

        // The trailing separator makes the containment check below exact; without it a base of
        // 'out' would also accept paths under 'outX'. Null or empty localBase means the current
        // directory.
        string baseFull = Path.GetFullPath(string.IsNullOrEmpty(localBase) ? "." : localBase);
        if (!baseFull.EndsWith(Path.DirectorySeparatorChar))
            baseFull += Path.DirectorySeparatorChar;

        string? continuationToken = null;
        do
        {
            // 1. 获取该文件夹下的所有对象 Key
            var request = new ListObjectsV2Request
            {
                BucketName = _config.BucketName,
                Prefix = prefix, // 只列出以此文件夹开头的对象
                ContinuationToken = continuationToken
            };

            var response = await _s3Client.ListObjectsV2Async(request);

            // Each object's full key, prefix included, is recreated under baseFull, so
            // 'docs/a/b.txt' lands at baseFull\docs\a\b.txt. GetFullPath resolves any '..'
            // segments before the containment check.
            foreach (var obj in response.S3Objects)
            {
                // 跳过文件夹本身的标识对象（以 / 结尾的）
                if (obj.Key.EndsWith("/")) continue;

                // 2. 构造本地完整物理路径
                string localFilePath = Path.GetFullPath(Path.Combine(baseFull, obj.Key.Replace('/', Path.DirectorySeparatorChar)));

                // 跳过会落到本地目标目录之外的对象
                if (!localFilePath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)) continue;

                // 3. 确保本地子目录存在
                Directory.CreateDirectory(Path.GetDirectoryName(localFilePath)!);

                // 4. 开始下载单文件
                await DownloadFileAsync(obj.Key, localFilePath);
            }
            continuationToken = response.NextContinuationToken;
        } while (!string.IsNullOrEmpty(continuationToken));
    }
}
