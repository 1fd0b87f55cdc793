/*
 * Saves AppSettings as indented JSON with enum names and keeps a .bak copy as a fallback. Save
 * serializes the settings and checks that the text reads back. It then writes a .tmp file and
 * swaps it in with File.Replace, or on the first save moves it into place and copies it to the
 * backup. Load reads the primary file; if that file is missing or fails with an I/O, access, JSON
 * or unsupported error, Load falls back to the backup and rewrites the primary from it. When
 * nothing can be read, Load returns defaults, or throws if a primary file existed. Every
 * successful read runs the same normalization passes, so migrated and out-of-range values are
 * repaired before callers see them.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.App.Windows.Services;

public sealed class AppSettingsStore
{
    private readonly string _settingsPath;
    private readonly string _backupPath;

    public AppSettingsStore(string? settingsPath = null)
    {
        _settingsPath = settingsPath ?? GetDefaultPath();
        // The backup sits beside the primary with a .bak suffix, so a custom path gets its own
        // backup.
        _backupPath = _settingsPath + ".bak";
    }

    public AppSettings Load()
    {
        // A missing primary still tries the backup; with neither file, defaults come back without
        // an exception because primaryFileExisted stays false.
        if (!File.Exists(_settingsPath))
            return LoadBackupOrDefault();

        try
        {
            string json = File.ReadAllText(_settingsPath);
            return Deserialize(json);
        }
        catch (Exception ex) when (IsRecoverableLoadFailure(ex))
        {
            DebugLog.Log(
                $"[AppSettingsStore] Primary settings are unreadable; attempting last-known-good backup. {ex.GetType().Name}: {ex.Message}",
                LogSeverity.Warning);
            // Passing primaryFileExisted makes an unreadable primary with no usable backup throw
            // instead of quietly resetting to defaults.
            return LoadBackupOrDefault(primaryFileExisted: true);
        }
    }

    public void Save(AppSettings settings)
    {
        if (settings == null)
            return;

        try
        {
            string? dir = Path.GetDirectoryName(_settingsPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Apart from indentation, these options match CreateOptions, so Deserialize can read
            // what is written here.
            string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new JsonStringEnumConverter() },
            });

            // Prove the complete settings document round-trips before it can become
            // the primary document. This catches future unsupported values without
            // allowing a partially validated temp file to replace either document.
            Deserialize(json);

            // Writing to a sibling temp file first means a failure mid-write leaves both the
            // primary and the backup untouched.
            string tempPath = _settingsPath + ".tmp";
            File.WriteAllText(tempPath, json);

            if (File.Exists(_settingsPath))
                File.Replace(tempPath, _settingsPath, _backupPath, ignoreMetadataErrors: true);
            else
            {
                // On the first save there is no previous primary, so the new document is also
                // copied to the backup, giving Load a fallback from the start.
                File.Move(tempPath, _settingsPath);
                File.Copy(_settingsPath, _backupPath, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            // Every exception is swallowed here, including a JsonException from the round-trip
            // check, so Save never throws and gives callers no sign that nothing was written.
            DebugLog.Log(
                $"[AppSettingsStore] Failed to persist settings without modifying the last-known-good file. {ex.GetType().Name}: {ex.Message}",
                LogSeverity.Warning);
            // Never let a persistence error crash the app — the current
            // in-memory settings remain active; the previous file stays intact.
        }
    }

    /// <summary>
    /// Returns the backup's settings when they parse, and otherwise returns defaults or throws; a
    /// failed rewrite of the primary is only logged, because the parsed settings are already in
    /// hand.
    /// </summary>
    private AppSettings LoadBackupOrDefault(bool primaryFileExisted = false)
    {
        if (File.Exists(_backupPath))
        {
            try
            {
                var settings = Deserialize(File.ReadAllText(_backupPath));
                try
                {
                    RestorePrimaryFromBackup();
                }
                catch (Exception restoreEx) when (restoreEx is IOException or UnauthorizedAccessException)
                {
                    DebugLog.Log(
                        $"[AppSettingsStore] Could not rewrite the primary settings file from the backup. {restoreEx.GetType().Name}: {restoreEx.Message}",
                        LogSeverity.Warning);
                }
                DebugLog.Log(
                    "[AppSettingsStore] Restored settings from the last-known-good backup.",
                    LogSeverity.Info);
                return settings;
            }
            catch (Exception ex) when (IsRecoverableLoadFailure(ex))
            {
                DebugLog.Log(
                    $"[AppSettingsStore] Settings backup is also unreadable. {ex.GetType().Name}: {ex.Message}",
                    LogSeverity.Warning);
            }
        }

        // Throws rather than returning defaults when the primary existed, so a corrupt file is
        // reported instead of being treated like a fresh install.
        if (primaryFileExisted)
        {
            throw new InvalidDataException(
                $"Lorsabex settings at '{_settingsPath}' are unreadable and no valid backup is available.");
        }

        return new AppSettings();
    }

    private void RestorePrimaryFromBackup()
    {
        string temporaryPath = _settingsPath + ".recovery.tmp";
        // The copy goes to a temporary name and is then moved over the primary, so the primary
        // changes in one rename rather than being written in place.
        File.Copy(_backupPath, temporaryPath, overwrite: true);
        File.Move(temporaryPath, _settingsPath, overwrite: true);
    }

    private static AppSettings Deserialize(string json)
    {
        // The document is parsed only to check which properties exist; TryGetProperty matches the
        // exact C# property names that Save writes with default naming.
        using var document = JsonDocument.Parse(json);
        // ModelSelectionMode was added with the Auto/Manual distinction.
        // The property's presence is more trustworthy than its presently
        // visible value: a saved Manual selection of Medium matches today's
        // recommendation, and its representation must not be reclassified.
        bool hasModelSelectionMode = document.RootElement.TryGetProperty(
            nameof(AppSettings.ModelSelectionMode),
            out _);
        // The same presence test decides, in NormalizeWeeklyWordGoal, whether the stored mode or
        // the stored goal wins.
        bool hasWeeklyGoalMode = document.RootElement.TryGetProperty(
            nameof(AppSettings.WeeklyGoalMode),
            out _);

        // A literal null root would otherwise give null; turning it into a JsonException lets
        // IsRecoverableLoadFailure treat it like malformed JSON.
        var settings = JsonSerializer.Deserialize<AppSettings>(json, CreateOptions())
            ?? throw new JsonException("Settings JSON contained a null root value.");
        NormalizeTranscriptionOverlayStyle(settings);
        NormalizeHotkey(settings);
        NormalizeAccelerationPreference(settings);
        // IDs are migrated before NormalizeModelSelection, so its comparison with
        // LastAutoSetupModelId sees migrated values on both sides.
        NormalizeModelIds(settings);
        NormalizeModelSelection(settings, hasModelSelectionMode);
        NormalizeWeeklyWordGoal(settings, hasWeeklyGoalMode);
        settings.FavoriteTranscriptionLanguageCodes = AppSettingsDefaults
            .NormalizeFavoriteTranscriptionLanguageCodes(settings.FavoriteTranscriptionLanguageCodes);

        return settings;
    }

    /// <summary>
    /// Exceptions of any other type propagate out of Load unhandled.
    /// </summary>
    private static bool IsRecoverableLoadFailure(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException;

    /// <summary>
    /// The default location is a Lorsabex folder under the roaming application-data folder.
    /// </summary>
    private static string GetDefaultPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Lorsabex",
            "settings.json");

    /// <summary>
    /// A new options instance is created on each call; it accepts enum names because Save writes
    /// enums as strings.
    /// </summary>
    private static JsonSerializerOptions CreateOptions() => new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    // ── Validation ────────────────────────────────────────────────────────

    private static void NormalizeHotkey(AppSettings settings)
    {
        // An invalid stored pair resets the modifiers and the key together, so a stored key is
        // never mixed with the default modifiers.
        var candidate = new HotkeyShortcut(
            settings.ActivationHotkeyModifiers,
            settings.ActivationHotkeyKey);
        bool valid = HotkeyValidator.Validate(candidate).IsValid;

        if (valid)
        {
            // A valid combination keeps its key; only the modifier flags are put into canonical
            // form by the validator.
            settings.ActivationHotkeyModifiers = HotkeyValidator.NormalizeModifiers(candidate.Modifiers);
        }
        else
        {
            settings.ActivationHotkeyModifiers = AppHotkeys.DefaultDictation.Modifiers;
            settings.ActivationHotkeyKey = AppHotkeys.DefaultDictation.Key;
        }
    }

    private static void NormalizeTranscriptionOverlayStyle(AppSettings settings)
    {
        // Unset becomes ParticleOrb3D and a stored Pill becomes ThinkingOrb; neither result
        // triggers the other check.
        if (settings.TranscriptionOverlayStyle == TranscriptionOverlayStyle.Unset)
            settings.TranscriptionOverlayStyle = TranscriptionOverlayStyle.ParticleOrb3D;

        // The legacy text-first style was retired for the desktop overlay.
        if (settings.TranscriptionOverlayStyle == TranscriptionOverlayStyle.Pill)
            settings.TranscriptionOverlayStyle = TranscriptionOverlayStyle.ThinkingOrb;
    }

    private static void NormalizeAccelerationPreference(AppSettings settings)
    {
        // Do not persist the concrete DirectML provider; retain Auto as the
        // stable user-facing choice.
        if (!Enum.IsDefined(settings.AccelerationPreference))
            settings.AccelerationPreference = AccelerationPreference.Automatic;
    }

    private static void NormalizeModelSelection(AppSettings settings, bool hasModelSelectionMode)
    {
        // For example, an old file with ActiveModelId set and no mode becomes Manual even if the
        // ID equals LastAutoSetupModelId, because the early return skips the second check.
        if (!hasModelSelectionMode && !string.IsNullOrWhiteSpace(settings.ActiveModelId))
        {
            // Before ModelSelectionMode existed the Picker had no automatic
            // selection, so every persisted active model was an explicit choice.
            settings.ModelSelectionMode = ModelSelectionMode.Manual;
            return;
        }

        if (settings.ModelSelectionMode == ModelSelectionMode.Auto &&
            !string.IsNullOrWhiteSpace(settings.ActiveModelId))
        {
            // Automatic setup selects exactly one eligible implicit default.
            // A persisted active ID therefore proves the user made a
            // deliberate manual selection, unless it is recorded as the
            // latest automatic-setup result; only that ID remains automatic.
            string? lastAutomatic = settings.LastAutoSetupModelId;
            // With mode Auto, an active ID of "x" and a last automatic ID of "X", the mode stays
            // Auto because case is ignored; with an active ID and an empty last automatic ID, the
            // mode becomes Manual.
            if (string.IsNullOrWhiteSpace(lastAutomatic) ||
                !string.Equals(settings.ActiveModelId, lastAutomatic, StringComparison.OrdinalIgnoreCase))
            {
                settings.ModelSelectionMode = ModelSelectionMode.Manual;
            }
        }
    }

    private static void NormalizeModelIds(AppSettings settings)
    {
        // The last recommended ID is migrated too, so later comparisons never see a retired
        // identifier.
        settings.ActiveModelId = ModelTaxonomy.MigrateStoredModelId(settings.ActiveModelId);
        settings.LastRecommendedModelId = ModelTaxonomy.MigrateStoredModelId(settings.LastRecommendedModelId);
        settings.LastAutoSetupModelId = ModelTaxonomy.MigrateStoredModelId(settings.LastAutoSetupModelId);
    }

    private static void NormalizeWeeklyWordGoal(AppSettings settings, bool hasWeeklyGoalMode)
    {
        // A stored mode is authoritative; without one, the mode is derived
        // from whether a valid custom goal is present.
        bool hasExplicitGoal = settings.WeeklyWordGoal is >= 100 and <= 1_000_000;
        if (!hasExplicitGoal)
            settings.WeeklyWordGoal = null;

        // Without a stored mode, a goal of 5000 gives Custom and a null goal gives Automatic.
        if (!hasWeeklyGoalMode)
            settings.WeeklyGoalMode = settings.WeeklyWordGoal.HasValue
                ? WeeklyGoalMode.Custom
                : WeeklyGoalMode.Automatic;

        // A stored Custom mode whose goal was just dropped, or an undeclared mode number, falls
        // back to Automatic.
        if (!Enum.IsDefined(settings.WeeklyGoalMode) ||
            settings.WeeklyGoalMode == WeeklyGoalMode.Custom &&
            !settings.WeeklyWordGoal.HasValue)
        {
            settings.WeeklyGoalMode = WeeklyGoalMode.Automatic;
        }

        // Automatic never keeps a goal, so an in-range goal stored alongside Automatic is cleared
        // here.
        if (settings.WeeklyGoalMode == WeeklyGoalMode.Automatic)
            settings.WeeklyWordGoal = null;
    }
}
