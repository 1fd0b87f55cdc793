/*
 * Provides an exception that reports which model failed and the acquisition state it reached. Also
 * provides a check for whether two metadata entries describe the same downloadable artifact.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;

namespace Lorsabex.Core.Asr.Models;

public sealed class ModelAcquisitionException : Exception
{
    public ModelAcquisitionException(
        ModelAcquisitionState state,
        string modelId,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        State = state;
        ModelId = modelId;
    }

    public ModelAcquisitionState State { get; }
    public string ModelId { get; }
}

public static class ModelArtifactIdentity
{
    /// <summary>
    /// Both entries must be non-null, with Id and Version equal ignoring case and resolved hashes
    /// equal ignoring case. Two missing hashes count as equal.
    /// </summary>
    public static bool IsSame(ModelMetadata? left, ModelMetadata? right)
    {
        return left != null &&
            right != null &&
            string.Equals(left.Id, right.Id, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(left.Version, right.Version, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                ResolveSha256(left),
                ResolveSha256(right),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The file-level hash wins; a blank one falls back to the model-level Sha256.
    /// </summary>
    private static string? ResolveSha256(ModelMetadata model) =>
        string.IsNullOrWhiteSpace(model.File.Sha256) ? model.Sha256 : model.File.Sha256;
}
