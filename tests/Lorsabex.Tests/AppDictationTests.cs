using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Destinations;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Hardware;
using Lorsabex.Core.Output;
using Lorsabex.Core.Platform;
using Microsoft.Data.Sqlite;

namespace Lorsabex.Tests;

public class AppDictationTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lorsabex-app-ui-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void ModelManagerRecommendsFromTheShippedManifestAndFallsBackToAnInstalledModel()
    {
        // Built as the app builds it: the shipped catalog, the per-user install service, the recommendation service.
        var install = new ModelInstallService(new HttpClient(), _root);
        var manager = new ModelManager(
            new FileModelCatalog(Path.Combine(AppContext.BaseDirectory, "Assets", "models_manifest.json")),
            install,
            new ModelRecommendationService());
        var strongPc = new HardwareInfo { CpuCores = 16, TotalRamBytes = 32L << 30 };

        var recommended = manager.GetRecommendedModel(strongPc);
        Assert.Equal("whisper-large-v3-turbo", recommended?.Id);
        Assert.Null(manager.GetBestInstalledFallbackModel(recommended));

        var small = manager.AvailableModels.Single(m => m.Id == "whisper-small-en");
        var path = install.GetInstalledModelPath(small);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, [1, 2, 3]);

        Assert.True(install.IsModelInstalled(small));
        Assert.Equal("whisper-small-en", manager.GetBestInstalledFallbackModel(recommended)?.Id);
    }

    [Fact]
    public void ShippedCatalogDownloadsEveryModelFromTheMirrorSettingWithItsSizeAndSha256()
    {
        Environment.SetEnvironmentVariable("LORSABEX_MODEL_BASE_URL", "https://mirror.test/models/");
        try
        {
            var models = new FileModelCatalog(Path.Combine(AppContext.BaseDirectory, "Assets", "models_manifest.json")).GetModels().ToList();

            Assert.Equal(8, models.Count);
            Assert.All(models, m =>
            {
                Assert.StartsWith($"https://mirror.test/models/{m.EngineId}/{m.Id}/{m.Version}/ggml-", m.File.Url);
                Assert.True(m.SizeBytes > 0);
                Assert.Equal(64, m.File.Sha256.Length);
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("LORSABEX_MODEL_BASE_URL", null);
        }
    }

    [Fact]
    public async Task DownloadIsRefusedAndNothingKeptWhenTheSha256DoesNotMatch()
    {
        var payload = "not the model the catalog describes"u8.ToArray();
        using var listener = StartListener(payload, out var port);
        using var http = new HttpClient(new LoopbackHandler(port));
        var install = new ModelInstallService(http, _root);
        var model = new ModelMetadata
        {
            Id = "whisper-tiny-en",
            EngineId = "whisper-cpp",
            SizeBytes = payload.Length,
            File = new ModelFileSource
            {
                Url = "https://models.test/whisper-cpp/ggml-tiny.en.bin",
                Sha256 = Convert.ToHexString(SHA256.HashData("the real model"u8))
            }
        };
        var goodModel = model with { File = model.File with { Sha256 = Convert.ToHexString(SHA256.HashData(payload)) } };

        var manager = new ModelManager(
            new FileModelCatalog(Path.Combine(AppContext.BaseDirectory, "Assets", "models_manifest.json")), install, new ModelRecommendationService());

        await Assert.ThrowsAsync<InvalidDataException>(() => manager.EnsureModelAvailableAsync(model));
        Assert.False(install.IsModelInstalled(model));
        Assert.Empty(Directory.GetFiles(_root, "*", SearchOption.AllDirectories));
        Assert.Empty(install.GetInstalledModelVersions(model));
        Assert.False(manager.IsModelUpdateAvailable(model with { Version = "2.0.0" }));

        await install.DownloadModelAsync(goodModel);
        Assert.Equal(payload, File.ReadAllBytes(install.GetInstalledModelPath(goodModel)));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            install.DownloadModelAsync(goodModel with { File = goodModel.File with { Url = "http://models.test/m.bin" } }));
    }

    [Fact]
    public async Task OneDictationAsTheAppJoinsItDeliversTheRewrittenTextAndWritesHistoryAndUsage()
    {
        // The pieces CreateDictationSession joins, with a test engine, capture and output; the App's
        // HistoryService encrypts with DPAPI (Windows only), so history is observed at its interface.
        var fakes = new DictationFakes();
        var matcher = new PersonalDictionaryMatcher(new ReplacementTemplateParser());
        matcher.Compile([new PersonalDictionaryEntry(Guid.NewGuid(), "jon doe", "John Doe", "en", true, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow)]);
        using var repository = new UsageSessionRepository(Path.Combine(Directory.CreateDirectory(_root).FullName, "usage.db"));
        await using var usage = new UsageSessionRecorder(repository);
        var session = new DictationSession(new ScriptedEngine("send it to jon doe"), fakes, fakes, fakes, new MetricsRecorder(dataDirectory: _root),
            new FrameCapture(/* one second of speech-level tone */ Enumerable.Range(0, 16000).Select(i => (short)(8000 * Math.Sin(i * 0.2))).ToArray()), fakes, fakes, fakes,
            new AsrSessionConfig { EngineId = "whisper-cpp", ModelName = "Whisper Base (English)", ModelId = "whisper-base-en", Language = "en", DictionaryLanguageCode = "en" },
            usageSessionRecorder: usage, transformationPipeline: new TranscriptTransformationPipeline(matcher),
            destinationContextService: new NoOpDestinationContextService(), outputPreparer: new IdentityDictationOutputPreparer());

        session.Start();
        await session.StopAsync();
        await usage.DrainAsync();

        Assert.Equal(["send it to John Doe"], fakes.Inserted);
        Assert.Equal("send it to John Doe", Assert.Single(fakes.History).Transcript);
        var row = Assert.Single((await new PersonalUsageQueryService(repository, usage).GetSnapshotAsync()).Sessions);
        Assert.Equal(5, row.WordCount);
    }

    private static HttpListener StartListener(byte[] payload, out int port)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            for (var served = 0; served < 2 && listener.IsListening; served++)
            {
                var context = await listener.GetContextAsync();
                context.Response.ContentLength64 = payload.Length;
                await context.Response.OutputStream.WriteAsync(payload);
                context.Response.Close();
            }
        });
        return listener;
    }

    // Sends the service's HTTPS request to the local listener, keeping its path.
    private sealed class LoopbackHandler(int port) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }
}
