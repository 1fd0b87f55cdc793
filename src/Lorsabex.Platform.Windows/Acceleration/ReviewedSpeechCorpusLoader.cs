/*
 * Reads a JSON manifest that lists exactly one short, one medium and one long speech sample. It
 * checks each referenced WAV file against its listed SHA-256, size, format and duration, then
 * returns the decoded 16-bit samples with their reference transcripts. Load limits the manifest
 * file size and passes its bytes to LoadVerifiedManifest, which runs every check and calls
 * ReadPcm16 to decode each in-memory WAV. Every failed check throws InvalidDataException. The
 * result carries a hash over the audio alone and a hash that also covers the manifest bytes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using NAudio.Wave;
using Lorsabex.Core.Acceleration;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>
/// Id is formatted as "corpusId@corpusVersion", both hashes are lowercase hex, and Fixtures are
/// ordered short, medium, long.
/// </summary>
public sealed record ReviewedSpeechCorpus(
    string Id,
    string Sha256,
    string FixtureSetSha256,
    IReadOnlyList<ReviewedSpeechFixture> Fixtures);
public sealed record ReviewedSpeechFixture(string SampleClass, short[] Audio, string ReferenceTranscript);

/// <summary>Loads and verifies a pinned PCM speech corpus.</summary>
public static class ReviewedSpeechCorpusLoader
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly string[] RequiredClasses = ["short", "medium", "long"];
    private const int SampleRate = 16000;
    /// <summary>
    /// 16000 samples per second × 2 bytes × 120 seconds gives 3,840,000 bytes of PCM, matching the
    /// longest duration a long sample may have.
    /// </summary>
    private const int MaximumAudioBytes = SampleRate * 2 * 120;

    public static ReviewedSpeechCorpus Load(string manifestPath)
    {
        string fullManifestPath = Path.GetFullPath(manifestPath);
        long manifestLength = new FileInfo(fullManifestPath).Length;
        if (manifestLength <= 0 || manifestLength > 65536) throw new InvalidDataException("Speech corpus manifest exceeds the allowed size.");
        return LoadVerifiedManifest(fullManifestPath, File.ReadAllBytes(fullManifestPath));
    }

    /// <summary>
    /// The given bytes are the ones hashed into the result, and the path only locates the audio
    /// files. The size limit is repeated here because internal callers can skip Load.
    /// </summary>
    internal static ReviewedSpeechCorpus LoadVerifiedManifest(string fullManifestPath, byte[] manifestBytes)
    {
        ArgumentNullException.ThrowIfNull(manifestBytes);
        fullManifestPath = Path.GetFullPath(fullManifestPath);
        if (manifestBytes.Length <= 0 || manifestBytes.Length > 65536) throw new InvalidDataException("Speech corpus manifest exceeds the allowed size.");
        SpeechCorpusManifest manifest = JsonSerializer.Deserialize<SpeechCorpusManifest>(manifestBytes, JsonOptions) ?? throw new InvalidDataException("Speech corpus manifest is empty.");
        if (manifest.SchemaVersion != 1 || string.IsNullOrWhiteSpace(manifest.CorpusId) || string.IsNullOrWhiteSpace(manifest.CorpusVersion)
            || string.IsNullOrWhiteSpace(manifest.LicenseSpdxId) || string.IsNullOrWhiteSpace(manifest.ReviewReference))
            throw new InvalidDataException("Speech corpus schema, identity, license, or review reference is missing.");
        // Requiring exactly three entries, with each class matched once regardless of case,
        // guarantees that the Single lookup below finds exactly one match.
        if (manifest.Samples is null || manifest.Samples.Count != RequiredClasses.Length ||
            RequiredClasses.Any(sampleClass => manifest.Samples.Count(sample => string.Equals(
                sample.SampleClass, sampleClass, StringComparison.OrdinalIgnoreCase)) != 1))
            throw new InvalidDataException("Speech corpus requires one short, medium, and long sample.");

        string manifestDirectory = Path.GetDirectoryName(fullManifestPath)!;
        var fixtures = new List<ReviewedSpeechFixture>(RequiredClasses.Length);
        var sampleHashes = new List<byte[]>(RequiredClasses.Length);
        foreach (string sampleClass in RequiredClasses)
        {
            SpeechCorpusSample sample = manifest.Samples.Single(item => string.Equals(
                item.SampleClass, sampleClass, StringComparison.OrdinalIgnoreCase));
            // A transcript that normalizes to whitespace is rejected as well, since it leaves
            // nothing to compare against.
            if (string.IsNullOrWhiteSpace(sample.AudioPath) || Path.IsPathRooted(sample.AudioPath) ||
                string.IsNullOrWhiteSpace(sample.ExpectedTranscript) ||
                string.IsNullOrWhiteSpace(TranscriptQualityMetrics.Normalize(sample.ExpectedTranscript)) ||
                !IsSha256(sample.AudioSha256)) throw new InvalidDataException(
                    sampleClass + " speech sample has invalid audio or reference metadata.");
            string audioPath = Path.GetFullPath(Path.Combine(manifestDirectory, sample.AudioPath));
            string relative = Path.GetRelativePath(manifestDirectory, audioPath);
            // Containment check on the resolved path. For example, "../x.wav" resolves to a
            // relative path starting with ".." and a separator, and a file on another drive gives
            // a rooted relative path.
            if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                Path.IsPathRooted(relative))
                throw new InvalidDataException(sampleClass + " speech audio must stay within the corpus directory.");
            long audioLength = new FileInfo(audioPath).Length;
            // The file may exceed the largest PCM payload by up to 64 KiB, leaving room for the
            // WAV header and other chunks.
            if (audioLength <= 0 || audioLength > 65536 + MaximumAudioBytes)
                throw new InvalidDataException(sampleClass + " speech audio exceeds the allowed size.");
            byte[] audioBytes = File.ReadAllBytes(audioPath);
            byte[] audioHash = SHA256.HashData(audioBytes);
            // The comparison ignores case because IsSha256 accepts both upper- and lowercase hex.
            if (!Convert.ToHexString(audioHash).Equals(sample.AudioSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(sampleClass + " speech audio SHA-256 does not match the manifest.");
            short[] audio = ReadPcm16(audioBytes);
            double duration = audio.Length / (double)SampleRate;
            // Ranges do not overlap. For example, 480,000 samples is exactly 30 s and counts as
            // medium, while one more sample makes it long. The default arm only ever sees "long",
            // because the loop walks RequiredClasses.
            bool validDuration = sampleClass switch
            {
                "short" => duration is >= 1 and <= 10,
                "medium" => duration is > 10 and <= 30,
                _ => duration is > 30 and <= 120,
            };
            if (!validDuration)
                throw new InvalidDataException(sampleClass + " speech sample has an invalid duration.");
            fixtures.Add(new ReviewedSpeechFixture(sampleClass, audio, sample.ExpectedTranscript));
            sampleHashes.Add(audioHash);
        }
        // This is the SHA-256 of the three 32-byte audio hashes concatenated in short, medium,
        // long order (96 bytes).
        byte[] fixtureSetHash = SHA256.HashData(sampleHashes.SelectMany(hash => hash).ToArray());
        // This is the SHA-256 of the 64 bytes formed by the manifest hash followed by the
        // fixture-set hash, so changing either the manifest or any audio changes it.
        byte[] combinedHash = SHA256.HashData(SHA256.HashData(manifestBytes).Concat(fixtureSetHash).ToArray());
        return new ReviewedSpeechCorpus(
            $"{manifest.CorpusId}@{manifest.CorpusVersion}",
            Convert.ToHexString(combinedHash).ToLowerInvariant(),
            Convert.ToHexString(fixtureSetHash).ToLowerInvariant(),
            fixtures);
    }

    private static short[] ReadPcm16(byte[] waveBytes)
    {
        using MemoryStream stream = new(waveBytes, writable: false);
        using var reader = new WaveFileReader(stream);
        // reader.Length is the byte count of the data chunk. It must be even so that every byte
        // belongs to a whole 16-bit sample.
        if (reader.WaveFormat.Encoding != WaveFormatEncoding.Pcm ||
            reader.WaveFormat.Channels != 1 ||
            reader.WaveFormat.SampleRate != SampleRate ||
            reader.WaveFormat.BitsPerSample != 16 ||
            reader.Length <= 0 || reader.Length > MaximumAudioBytes || reader.Length % 2 != 0)
            throw new InvalidDataException("Speech audio must be bounded 16 kHz mono PCM16 WAV.");
        byte[] pcm = new byte[checked((int)reader.Length)];
        int offset = 0;
        // Read can return fewer bytes than requested, so the loop repeats. A zero return before
        // the buffer fills means the data is shorter than declared.
        while (offset < pcm.Length)
        {
            int read = reader.Read(pcm, offset, pcm.Length - offset);
            if (read == 0) throw new InvalidDataException("Speech audio ended before the declared sample count.");
            offset += read;
        }
        var samples = new short[pcm.Length / 2];
        for (int index = 0; index < samples.Length; index++)
            samples[index] = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(index * 2, 2));
        return samples;
    }

    private static bool IsSha256(string? hash)
    {
        // A null hash gives a null length, which fails this test, so the code below never sees
        // null.
        if (hash?.Length != 64) return false;
        return hash.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');
    }

    /// <summary>
    /// Bound with web defaults, so JSON property names are matched to these members without regard
    /// to case.
    /// </summary>
    private sealed record SpeechCorpusManifest
    {
        public int SchemaVersion { get; init; }
        public string CorpusId { get; init; } = string.Empty;
        public string CorpusVersion { get; init; } = string.Empty;
        public string LicenseSpdxId { get; init; } = string.Empty;
        public string ReviewReference { get; init; } = string.Empty;
        /// <summary>
        /// An explicit JSON null can still set this to null, which is why the loader checks Samples
        /// for null before counting.
        /// </summary>
        public IReadOnlyList<SpeechCorpusSample> Samples { get; init; } = [];
    }

    private sealed record SpeechCorpusSample
    {
        public string SampleClass { get; init; } = string.Empty;
        public string AudioPath { get; init; } = string.Empty;
        public string AudioSha256 { get; init; } = string.Empty;
        public string ExpectedTranscript { get; init; } = string.Empty;
    }
}
