/*
 * Runs the cloud archive and folder upload commands end to end against the S3 endpoint of the
 * shared MotoServer fixture, with a new bucket for each test instance. An AmazonS3Client with the
 * same credentials checks what landed in the bucket. Each test first sends cloud-archive-configure
 * with that bucket and the prefix "pc1", which starts every key the tests expect. Uploads queued
 * on CloudArchiveUploadService complete in the background, so tests poll with WaitForObjectAsync
 * and WaitForQueueAsync before asserting. Counts of uploaded objects and bytes come from
 * DrainTraffic.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Amazon.S3;
using KopiaCentral.Agent;

namespace KopiaCentral.Tests;

public sealed class CloudArchiveTests : IClassFixture<MotoServer>, IDisposable
{
    private readonly MotoServer _s3;
    /// <summary>
    /// Only a Kopia port is given; no test here sends a Kopia command.
    /// </summary>
    private readonly AgentServices _agent = new(AgentServices.Settings(kopiaPort: 1));
    private readonly string _bucket;
    private readonly AmazonS3Client _client;

    public CloudArchiveTests(MotoServer s3)
    {
        _s3 = s3;
        _bucket = s3.NewBucket();
        // ForcePathStyle puts the bucket name in the URL path instead of the host name, so
        // requests go to the fixture's URL as given.
        _client = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = s3.Url, ForcePathStyle = true });
    }

    public void Dispose()
    {
        _client.Dispose();
        _agent.Dispose();
    }

    /// <summary>
    /// mySqlEnabled turns on the uploads that QueueMySqlUpload feeds; the credentials match the
    /// ones the test client uses.
    /// </summary>
    private Task<(bool success, string message)> ConfigureAsync(string? bucket = null) =>
        _agent.RunAsync("cloud-archive-configure", new
        {
            enabled = true,
            s3 = new { bucket = bucket ?? _bucket, prefix = "pc1", region = "eu-west-1", accessKeyId = "test", secretAccessKey = "test" },
            mySqlEnabled = true,
        });

    /// <summary>
    /// S3Objects can be null when nothing matches the prefix, so the result falls back to an empty
    /// list.
    /// </summary>
    private async Task<List<Amazon.S3.Model.S3Object>> ListAsync(string prefix) =>
        (await _client.ListObjectsV2Async(new Amazon.S3.Model.ListObjectsV2Request { BucketName = _bucket, Prefix = prefix })).S3Objects ?? [];

    private async Task<Amazon.S3.Model.S3Object> WaitForObjectAsync(string key)
    {
        // Up to 200 tries 100 ms apart, about 20 seconds; the key is both the listing prefix and
        // the exact match, so longer keys that start with it are skipped.
        for (var i = 0; i < 200; i++)
        {
            if ((await ListAsync(key)).FirstOrDefault(o => o.Key == key) is { } found) return found;
            await Task.Delay(100);
        }
        throw new TimeoutException(key);
    }

    [Fact]
    public async Task ConnectionTestSucceedsAndFailsWithTheBucketsError()
    {
        Assert.True((await ConfigureAsync()).success);
        var (ok, message) = await _agent.RunAsync("cloud-archive-test-connection");
        Assert.True(ok, message);
        Assert.Contains("Connessione OK", message);

        // A bucket name with a random suffix, which the fixture never created, so the connection
        // test must fail with a message that names the bucket.
        await ConfigureAsync("manca-" + Guid.NewGuid().ToString("N")[..8]);
        (ok, message) = await _agent.RunAsync("cloud-archive-test-connection");
        Assert.False(ok);
        Assert.Contains("bucket", message, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task QueuedMySqlZipLandsUnderMySqlAndASecondPassSkipsIt()
    {
        await ConfigureAsync();
        var cloud = _agent.Get<CloudArchiveUploadService>();
        var zip = Path.Combine(StandIns.NewTempDir(), "mysql_shop_20260101_020000.zip");
        File.WriteAllBytes(zip, RandomNumberGenerator.GetBytes(3000));
        // The counters are read and thrown away first, so the count checked below holds only this
        // upload.
        cloud.DrainTraffic();

        cloud.QueueMySqlUpload([zip]);
        var key = $"pc1/mysql/{Path.GetFileName(zip)}";
        // The object's size has to equal the 3000 random bytes written to the zip.
        Assert.Equal(3000, (await WaitForObjectAsync(key)).Size);
        await WaitForQueueAsync();
        Assert.Equal(1, cloud.DrainTraffic().UploadedObjects);

        // The same file is queued again; zero objects and zero bytes on the next drain show that
        // the upload already done is skipped.
        cloud.QueueMySqlUpload([zip]);
        await WaitForQueueAsync();
        var second = cloud.DrainTraffic();
        Assert.Equal(0, second.UploadedObjects);
        Assert.Equal(0, second.UploadedBytes);
    }

    [Fact]
    public async Task FilePastTheMultipartThresholdGoesUpInParts()
    {
        await ConfigureAsync();
        var big = Path.Combine(StandIns.NewTempDir(), "mysql_big_20260101_020000.zip");
        await using (var f = File.Create(big))
        {
            // SetLength makes a 65 MiB file without writing it all, and only the first 1024 bytes
            // are random, which keeps the setup fast while staying over the multipart threshold
            // the ETag check relies on.
            f.SetLength(65L * 1024 * 1024);
            f.Write(RandomNumberGenerator.GetBytes(1024));
        }

        _agent.Get<CloudArchiveUploadService>().QueueMySqlUpload([big]);
        var uploaded = await WaitForObjectAsync($"pc1/mysql/{Path.GetFileName(big)}");
        Assert.Equal(65L * 1024 * 1024, uploaded.Size);
        // A multipart object's ETag ends with the number of its parts.
        Assert.Matches("-\\d+\"?$", uploaded.ETag);
    }

    [Fact]
    public async Task BrowseListsWhatIsThere()
    {
        await ConfigureAsync();
        await _client.PutObjectAsync(new Amazon.S3.Model.PutObjectRequest { BucketName = _bucket, Key = "pc1/mysql/a.zip", ContentBody = "x" });
        await _client.PutObjectAsync(new Amazon.S3.Model.PutObjectRequest { BucketName = _bucket, Key = "pc1/b.txt", ContentBody = "y" });

        var (ok, json) = await _agent.RunAsync("cloud-archive-browse", new { prefix = "pc1/" });
        Assert.True(ok, json);
        var names = JsonDocument.Parse(json).RootElement.GetProperty("entries").EnumerateArray()
            .Select(e => e.GetProperty("name").GetString()).ToList();
        // A folder-like entry may be listed with a trailing slash, so it is trimmed before the
        // comparison.
        Assert.Contains(names, n => n!.TrimEnd('/') == "mysql");
        Assert.Contains("b.txt", names);
    }

    [Fact]
    public async Task FolderRunUploadsZipBundlesAndRemovesStaleOnes()
    {
        await ConfigureAsync();
        var folder = StandIns.NewTempDir();
        File.WriteAllText(Path.Combine(folder, "a.txt"), "alfa");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "beta");
        // The folder upload uses the S3 settings of the cloud archive configuration, since its
        // keys land under the same "pc1" prefix.
        Assert.True((await _agent.RunAsync("folder-s3-configure", new { enabled = true, folders = new[] { folder } })).success);

        var (ok, message) = await _agent.RunAsync("folder-s3-run");
        Assert.True(ok, message);
        var keys = (await ListAsync("pc1/folder-backup/")).Select(o => o.Key).ToList();
        // One bundle per folder is expected: the root folder and "sub", each named files_0001.zip.
        Assert.Equal(2, keys.Count);
        Assert.Contains(keys, k => k.EndsWith("/files_0001.zip") && !k.Contains("/sub/"));
        var sub = keys.Single(k => k.EndsWith("/sub/files_0001.zip"));
        var head = await _client.GetObjectMetadataAsync(_bucket, sub);
        // A SHA-256 digest written as hex is 64 characters, and the metadata key is read with its
        // x-amz-meta- prefix.
        Assert.Equal(64, head.Metadata["x-amz-meta-sha256"].Length);

        // A bundle of a folder that no longer exists is removed on the next run.
        Directory.Delete(Path.Combine(folder, "sub"), true);
        Assert.True((await _agent.RunAsync("folder-s3-run")).success);
        Assert.DoesNotContain(sub, (await ListAsync("pc1/folder-backup/")).Select(o => o.Key));
    }

    private async Task WaitForQueueAsync()
    {
        var queue = _agent.Get<CloudArchiveQueueStore>();
        // The loop stops once the queue is empty or after 200 tries, about 20 seconds, without
        // failing; the extra 200 ms wait follows in both cases.
        for (var i = 0; i < 200 && queue.Read(s => s.Items.Count) > 0; i++)
            await Task.Delay(100);
        await Task.Delay(200);
    }
}
