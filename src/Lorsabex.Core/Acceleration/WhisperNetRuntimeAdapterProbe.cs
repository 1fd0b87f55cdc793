/*
 * Reads back the GPU adapter that the Whisper native runtime actually bound, and compares it with
 * the adapter that was requested. The result is a diagnostic whose outcome is Confirmed, Fallback
 * or Unconfirmed. The bridge loads a native Whisper library under one of several names and calls
 * an exported getter that fills a fixed-layout struct. It then checks that struct and turns the
 * PCI IDs into hex strings. The probe checks backends in this order: the loaded backend must equal
 * the requested one before the bridge is asked at all. Only then does it compare the bound
 * identity's backend, ordinal and vendor/device IDs with the request.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Lorsabex.Core.Acceleration;

public sealed record WhisperRuntimeAdapterDiagnostic
{
    public required string RequestedBackendId { get; init; }
    public int? RequestedGpuDeviceId { get; init; }
    public required string LoadedBackendId { get; init; }
    public string? ResolvedDeviceName { get; init; }
    public string? ResolvedVendor { get; init; }
    public string? ResolvedDeviceId { get; init; }
    public string? ResolvedVendorId { get; init; }
    public int? ResolvedGpuDeviceId { get; init; }
    public required WhisperRuntimeAdapterBindingOutcome BindingOutcome { get; init; }
    public string? Detail { get; init; }
}

public sealed record WhisperNativeAdapterIdentity
{
    public required string Backend { get; init; }
    public required int DeviceOrdinal { get; init; }
    public required string DeviceName { get; init; }
    public required string VendorId { get; init; }
    public required string DeviceId { get; init; }
}

/// <summary>
/// Unmodified Whisper.net exposes loaded-native-library and library-load-path
/// callbacks, but not the selected CUDA/Vulkan device ordinal or its PCI IDs.
/// This bridge requires an instrumented native runtime ABI instead of adding a
/// replacement inference stack or consuming upstream runtime code.
/// </summary>
public sealed class WhisperNetNativeAdapterIdentityBridge : IWhisperNativeAdapterIdentityBridge
{
    /// <summary>
    /// This native symbol must be exported by the loaded Whisper library for any identity to be
    /// read.
    /// </summary>
    private const string ExportName = "whisper_lorsabex_get_active_adapter";

    /// <inheritdoc />
    public bool TryGetActiveAdapter(out WhisperNativeAdapterIdentity? identity, out string? detail)
    {
        identity = null;
        detail = null;
        // Candidates are tried in order. A name that fails to load, or that lacks the export,
        // moves the search on to the next name.
        foreach (var candidate in new[] { "whisper", "whisper.dll", "whisper_cuda", "whisper_vulkan" })
        {
            if (!NativeLibrary.TryLoad(candidate, out var handle)) continue;
            try
            {
                if (!NativeLibrary.TryGetExport(handle, ExportName, out var proc)) continue;
                var getter = Marshal.GetDelegateForFunctionPointer<GetActiveAdapterDelegate>(proc);
                // A false return stops the search at once, without trying the other library names.
                if (!getter(out var native))
                {
                    detail = "The Whisper native runtime did not have an active CUDA/Vulkan adapter after context creation.";
                    return false;
                }
                // Success or failure now depends only on whether the struct passes the checks in
                // TryCreateIdentity.
                return TryCreateIdentity(native, out identity, out detail);
            }
            catch (Exception ex) when (ex is MarshalDirectiveException or BadImageFormatException or EntryPointNotFoundException)
            {
                // Only these three interop exceptions become a false result with detail; any other
                // exception propagates to the caller.
                detail = "The Whisper native adapter diagnostic ABI could not be read: " + ex.Message;
                return false;
            }
        }

        // Reached only when no candidate both loaded and exported the getter.
        detail = "The loaded Whisper runtime does not expose the Lorsabex active-adapter diagnostic ABI.";
        return false;
    }

    /// <summary>
    /// The calling convention is cdecl, and the return value is marshalled as a one-byte bool. Both
    /// must match the native export's signature.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool GetActiveAdapterDelegate(out NativeAdapterInfo info);

    internal static bool TryCreateIdentity(NativeAdapterInfo native, out WhisperNativeAdapterIdentity? identity, out string? detail)
    {
        identity = null;
        detail = null;
        var backend = DecodeNullTerminatedUtf8(native.Backend);
        var deviceName = DecodeNullTerminatedUtf8(native.DeviceName);
        // Every check must pass: ABI version exactly 1, a non-negative ordinal, non-zero PCI IDs,
        // and non-blank backend and device-name text. On any failure, identity stays null.
        if (native.AbiVersion != 1 || native.DeviceOrdinal < 0 || native.VendorId == 0 || native.DeviceId == 0 ||
            string.IsNullOrWhiteSpace(backend) || string.IsNullOrWhiteSpace(deviceName))
        {
            detail = "The Whisper native runtime returned an invalid active-adapter diagnostic ABI v1 result.";
            return false;
        }

        // X4 gives upper-case hex of at least four digits, so 0x10de becomes "10DE" and 0x10
        // becomes "0010".
        identity = new WhisperNativeAdapterIdentity
        {
            Backend = backend,
            DeviceOrdinal = native.DeviceOrdinal,
            DeviceName = deviceName,
            VendorId = $"{native.VendorId:X4}",
            DeviceId = $"{native.DeviceId:X4}"
        };
        return true;
    }

    /// <summary>
    /// The layout is sequential, with two inline byte buffers of 16 and 256 bytes. Field order and
    /// sizes must match the native struct exactly, or the data will be read wrongly.
    /// </summary>
    internal struct NativeAdapterInfo
    {
        public uint AbiVersion;
        public int DeviceOrdinal;
        public uint VendorId;
        public uint DeviceId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Backend;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] DeviceName;
    }

    private static string DecodeNullTerminatedUtf8(byte[]? value)
    {
        if (value is null || value.Length == 0) return string.Empty;
        // Decoding stops at the first zero byte. If no zero byte exists, the whole buffer is
        // decoded.
        var end = Array.IndexOf(value, (byte)0);
        return Encoding.UTF8.GetString(value, 0, end < 0 ? value.Length : end);
    }
}

/// <summary>
/// Converts instrumented native identities into selection diagnostics.
/// Backend-only callback text is deliberately not mistaken for proof that the
/// selected adapter was on the other backend.
/// </summary>
public sealed class WhisperNetRuntimeAdapterProbe : IWhisperRuntimeAdapterProbe
{
    private readonly IWhisperNativeAdapterIdentityBridge _nativeBridge;

    public WhisperNetRuntimeAdapterProbe(IWhisperNativeAdapterIdentityBridge? nativeBridge = null)
    {
        // Falls back to the real native bridge when none is injected, so tests can substitute a
        // fake.
        _nativeBridge = nativeBridge ?? new WhisperNetNativeAdapterIdentityBridge();
    }

    /// <inheritdoc />
    public WhisperRuntimeAdapterDiagnostic Probe(WhisperRuntimeAdapterProbeRequest request)
    {
        // A backend mismatch is reported as Fallback straight away, without asking the native
        // bridge for an identity.
        if (!string.Equals(request.RequestedBackendId, request.LoadedBackendId, StringComparison.OrdinalIgnoreCase))
            return new WhisperRuntimeAdapterDiagnostic
            {
                RequestedBackendId = request.RequestedBackendId,
                RequestedGpuDeviceId = request.RequestedGpuDeviceId,
                LoadedBackendId = request.LoadedBackendId,
                BindingOutcome = WhisperRuntimeAdapterBindingOutcome.Fallback,
                Detail = "Whisper.net loaded a different native backend."
            };

        // Any bridge failure yields Unconfirmed, carrying the bridge's own detail where it gave
        // one.
        if (!_nativeBridge.TryGetActiveAdapter(out var identity, out var detail) || identity is null)
            return new WhisperRuntimeAdapterDiagnostic
            {
                RequestedBackendId = request.RequestedBackendId,
                RequestedGpuDeviceId = request.RequestedGpuDeviceId,
                LoadedBackendId = request.LoadedBackendId,
                BindingOutcome = WhisperRuntimeAdapterBindingOutcome.Unconfirmed,
                Detail = detail ?? "Whisper.net did not expose a stable physical CUDA/Vulkan device identity."
            };

        var backendMatches = MatchesBackend(request.LoadedBackendId, identity.Backend);
        // A null requested ordinal accepts any bound ordinal.
        var ordinalMatches = request.RequestedGpuDeviceId is null || request.RequestedGpuDeviceId == identity.DeviceOrdinal;
        var expectedVendor = request.RequestedAdapter?.VendorId;
        var expectedDevice = request.RequestedAdapter?.DeviceId;
        // Confirmation needs both expected PCI IDs to be present. With no requested adapter the
        // outcome is Fallback, even when backend and ordinal match.
        var expectedPciMatches = !string.IsNullOrWhiteSpace(expectedVendor) && !string.IsNullOrWhiteSpace(expectedDevice);
        // Example: an expected "0x10de" normalizes to "10de", which matches the bridge's "10DE"
        // case-insensitively.
        var vendorMatches = expectedVendor is not null && MatchesId(expectedVendor, identity.VendorId);
        var deviceMatches = expectedDevice is not null && MatchesId(expectedDevice, identity.DeviceId);
        // Confirmed only when every check holds; a failure in any one of them gives Fallback.
        var confirmed = backendMatches && ordinalMatches && expectedPciMatches && vendorMatches && deviceMatches;
        return new WhisperRuntimeAdapterDiagnostic
        {
            RequestedBackendId = request.RequestedBackendId,
            RequestedGpuDeviceId = request.RequestedGpuDeviceId,
            LoadedBackendId = request.LoadedBackendId,
            ResolvedDeviceName = identity.DeviceName,
            ResolvedVendor = ResolveVendor(identity.VendorId),
            ResolvedVendorId = identity.VendorId,
            ResolvedDeviceId = identity.DeviceId,
            ResolvedGpuDeviceId = identity.DeviceOrdinal,
            BindingOutcome = confirmed ? WhisperRuntimeAdapterBindingOutcome.Confirmed : WhisperRuntimeAdapterBindingOutcome.Fallback,
            Detail = confirmed
                ? $"Whisper native {identity.Backend} context bound {identity.DeviceName} (ordinal {identity.DeviceOrdinal}, VEN_{identity.VendorId}, DEV_{identity.DeviceId})."
                : $"Whisper native {identity.Backend} context bound {identity.DeviceName} (ordinal {identity.DeviceOrdinal}, VEN_{identity.VendorId}, DEV_{identity.DeviceId}), which does not match the loaded backend and selected adapter."
        };
    }

    private static bool MatchesId(string expected, string actual)
        => string.Equals(NormalizeId(expected), NormalizeId(actual), StringComparison.OrdinalIgnoreCase);

    private static bool MatchesBackend(string expected, string actual)
        => string.Equals(expected.Trim(), actual.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes every "0x" in any letter case after trimming, so " 0x1002 " becomes "1002".
    /// </summary>
    private static string NormalizeId(string value)
        => value.Trim().Replace("0x", "", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The ID is normalized and upper-cased before lookup. Unlisted vendor IDs map to "Unknown".
    /// </summary>
    private static string ResolveVendor(string vendorId) => NormalizeId(vendorId).ToUpperInvariant() switch
    {
        "10DE" => "NVIDIA",
        "1002" or "1022" => "AMD",
        "8086" => "Intel",
        _ => "Unknown"
    };
}
