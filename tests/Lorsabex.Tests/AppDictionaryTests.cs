using System.Reflection;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Output;
using Lorsabex.Core.Platform;

namespace Lorsabex.Tests;

public sealed class AppDictionaryTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    private static PersonalDictionaryRule Rule(string replacement, string spoken) =>
        new(Guid.NewGuid(), replacement, "en", true,
            [new PersonalDictionaryVariant(Guid.NewGuid(), spoken, PersonalDictionaryVariantOrigin.Manual, 1, "", "", Now, Now)],
            Now, Now);

    [Fact]
    public void ExportedDictionaryImportsBackAsTheSameRules()
    {
        var transfer = new PersonalDictionaryTransferService(new ReplacementTemplateParser());
        var rule = Rule("Kubernetes", "cooper netties");
        var json = transfer.Export([rule]);

        var item = Assert.Single(transfer.PlanRules(json, []).Items);
        Assert.Equal(PersonalDictionaryImportDisposition.New, item.Disposition);
        var restored = transfer.Materialize(item.SourceRule!, Guid.NewGuid());
        Assert.Equal("Kubernetes", restored.ReplacementTemplate);
        Assert.Equal("cooper netties", Assert.Single(restored.Variants).SpokenForm);
        Assert.Equal(1, transfer.PlanRules(json, [rule]).UnchangedCount);
    }

    [Fact]
    public void ImportRefusesAFileOverTheSizeLimit()
    {
        var transfer = new PersonalDictionaryTransferService(new ReplacementTemplateParser());
        var json = new string(' ', PersonalDictionaryTransferService.MaxPortableDocumentBytes + 1);
        Assert.Throws<InvalidDataException>(() => transfer.PlanRules(json, []));
    }

    [Fact]
    public void ImportRejectsARuleWithoutVariantsAndStillPreviewsTheOthers()
    {
        var transfer = new PersonalDictionaryTransferService(new ReplacementTemplateParser());
        var json = transfer.Export([Rule("Kubernetes", "cooper netties")]).Replace(
            "\"Rules\": [", "\"Rules\": [{ \"ruleKey\": \"bare\", \"replacementTemplate\": \"Helm\", \"languageCode\": \"en\", \"isEnabled\": true },");

        var plan = transfer.PlanRules(json, []);

        Assert.Equal([PersonalDictionaryImportDisposition.Rejected, PersonalDictionaryImportDisposition.New], plan.Items.Select(item => item.Disposition));
    }

    [Fact]
    public async Task UnreadableDictionaryStaysUnavailableUntilItsStorageIsReset()
    {
        var dir = Directory.CreateTempSubdirectory("lorsabex-dictionary-").FullName;
        var path = Path.Combine(dir, "dictionary.db");
        await File.WriteAllTextAsync(path, "not a database");
        var repository = new PersonalDictionaryRepository(new ReplacementTemplateParser(), path);

        await repository.ReloadAsync();
        Assert.False(repository.IsAvailable);
        Assert.Equal("not a database", await File.ReadAllTextAsync(path));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.SaveRuleAsync(Rule("Kubernetes", "cooper netties")));

        await repository.ResetDatabaseAsync();
        Assert.True(repository.IsAvailable);
        Assert.Single(Directory.GetFiles(dir, "dictionary.db.unreadable-*"));
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task CorrectionIsLearnedOnceAsAnAutomaticVariant()
    {
        var repository = new MemoryRepository();
        var learning = new TerminologyLearningService(repository);

        var commit = await learning.RememberAsync(new TerminologyLearningRequest("cooper netties", "Kubernetes", ApplyAutomatically: true));
        var again = await learning.RememberAsync(new TerminologyLearningRequest("Cooper  netties", "Kubernetes", ApplyAutomatically: true));

        Assert.True(commit.CreatedRule);
        Assert.Equal(PersonalDictionaryCorrectionPolicy.Automatic, commit.EffectivePolicy);
        Assert.Equal(PersonalDictionaryVariantOrigin.TranscriptCorrection, commit.Variant.Origin);
        Assert.True(again.WasAlreadyPresent);
        Assert.Single(Assert.Single(repository.GetRuleSnapshot()).Variants);
    }

    [Fact]
    public async Task CorrectionConflictingWithAnAutomaticRuleIsOnlySuggested()
    {
        var repository = new MemoryRepository();
        await repository.SaveRuleAsync(Rule("Cooper Netties Inc.", "cooper netties"));

        var commit = await new TerminologyLearningService(repository)
            .RememberAsync(new TerminologyLearningRequest("cooper netties", "Kubernetes", ApplyAutomatically: true));

        Assert.Equal(PersonalDictionaryCorrectionPolicy.Suggest, commit.EffectivePolicy);
        Assert.NotNull(commit.Notice);
    }

    [Fact]
    public async Task VoiceCalibrationTranscribesACapturedSampleWithTheSessionEngine()
    {
        var session = new DictationSession(new ScriptedEngine("cooper netties"), Null<ITranscriptSink>(), Null<IOutputRouter>(),
            Null<IInsertionModeProvider>(), Null<IMetricsRecorder>(), Null<IAudioCaptureService>(), Null<IHistoryService>(),
            Null<ITelemetryService>(), Null<IPrivacySettings>(),
            new AsrSessionConfig { EngineId = "whisper-cpp", ModelId = "base", ModelName = "base", Language = "en" });
        var capture = new TestCapture();
        using var coordinator = new DictionaryCalibrationCoordinator(() => session, () => capture, () => null);
        var done = new TaskCompletionSource<CalibrationAudioSample>();
        coordinator.SampleCompleted += (_, sample) => done.TrySetResult(sample);

        await coordinator.BeginCalibrationAsync([new CalibrationCapturePrompt(0, DictionaryCalibrationSampleKind.Isolated, "Kubernetes")]);
        Assert.Null(session.TryReserveEngineForCalibration());
        var speech = Enumerable.Range(0, 16000).Select(i => (short)(8000 * Math.Sin(i * 0.2)));
        foreach (var frame in speech.Concat(new short[16000]).Chunk(1600))
            capture.Push(frame);

        var result = await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(CalibrationCaptureState.SampleAccepted, result.CaptureStatus);
        Assert.Equal("cooper netties", result.Transcript);
    }

    private static T Null<T>() where T : class => DispatchProxy.Create<T, NullProxy>();

    public class NullProxy : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType == typeof(Task) ? Task.CompletedTask
            : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }

    private sealed class TestCapture : IAudioCaptureService
    {
        public bool IsCapturing { get; private set; }
        public event EventHandler<PcmFrameEventArgs>? OnPcmFrame;
        public event EventHandler<AudioCaptureErrorEventArgs>? OnError { add { } remove { } }
        public void Start(AudioCaptureStartOptions? options = null) => IsCapturing = true;
        public void Stop() => IsCapturing = false;
        public void Push(short[] frame) => OnPcmFrame?.Invoke(this, new PcmFrameEventArgs { PcmData = frame });
        public void Dispose() { }
    }

    private sealed class MemoryRepository : IPersonalDictionaryRepository
    {
        private readonly List<PersonalDictionaryRule> _rules = [];
        public event EventHandler? DictionaryChanged;
        public bool IsAvailable => true;
        public string AvailabilityMessage => string.Empty;
        public IReadOnlyList<PersonalDictionaryRule> GetRuleSnapshot() => _rules.ToArray();

        public Task<PersonalDictionaryRule> SaveRuleAsync(PersonalDictionaryRule rule, CancellationToken cancellationToken = default)
        {
            _rules.RemoveAll(item => item.Id == rule.Id);
            _rules.Add(rule);
            DictionaryChanged?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(rule);
        }

        public IReadOnlyList<PersonalDictionaryEntry> GetSnapshot() => throw new NotSupportedException();
        public Task ReloadAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<PersonalDictionaryEntry> SaveAsync(PersonalDictionaryEntry entry, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<PersonalDictionaryRule> SetRuleEnabledAsync(Guid ruleId, bool isEnabled, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<PersonalDictionaryRule> MergeRulesAsync(Guid targetRuleId, Guid sourceRuleId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task DeleteVariantAsync(Guid variantId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task DeleteAllAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<PersonalDictionaryEntry>> ImportAsync(IReadOnlyList<PersonalDictionaryEntry> entries, IReadOnlySet<Guid> replaceExistingIds, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<PersonalDictionaryRule>> ImportRulesAsync(IReadOnlyList<PersonalDictionaryRule> rules, IReadOnlySet<Guid> replaceExistingRuleIds, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
