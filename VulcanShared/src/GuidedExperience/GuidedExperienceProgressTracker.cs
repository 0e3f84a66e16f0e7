using System;
using WelreLio.Core.GuidedExperience;
using WelreLio.Core.Model;
using VulcanShared.Model;
using Newtonsoft.Json;

namespace VulcanShared.GuidedExperience;

/// <summary>
/// Centralized service that manages reading and writing guided experience progress
/// to/from the user's UserSettings store (keyed by UserSettingType.GuidedExperienceProgress = 94).
/// </summary>
public class GuidedExperienceProgressTracker
{
    private readonly VulcanClientInfo _clientInfo;
    /// <summary>
    /// Holds whatever GetProgress last produced. Null means the next read parses the stored
    /// settings again.
    /// </summary>
    private GuidedExperienceProgress _cachedProgress;

    public GuidedExperienceProgressTracker(VulcanClientInfo clientInfo)
    {
        _clientInfo = clientInfo;
    }

    /// <summary>
    /// Gets the full guided experience progress tree for this user.
    /// Deserializes from UserSettings on first access, then caches.
    /// </summary>
    public virtual GuidedExperienceProgress GetProgress()
    {
        // Once a value is cached, later changes to UserSettings are not seen until InvalidateCache
        // runs.
        if (_cachedProgress != null)
            return _cachedProgress;

        var json = _clientInfo.UserSettings?.GuidedExperienceProgress;
        // A missing settings object or an empty string both start with an empty progress tree.
        if (string.IsNullOrEmpty(json))
        {
            _cachedProgress = new GuidedExperienceProgress();
        }
        else
        {
            try
            {
                _cachedProgress = JsonConvert.DeserializeObject<GuidedExperienceProgress>(json);
            }
            catch
            {
                _cachedProgress = new GuidedExperienceProgress();
            }
        }

        return _cachedProgress;
    }

    /// <summary>
    /// Gets progress for a specific module, or null if not started.
    /// </summary>
    public virtual GuidedModuleProgress GetModuleProgress(string moduleId)
    {
        var progress = GetProgress();
        // Returns the cached object itself, so edits made by a caller change the cache before any
        // save happens.
        return progress.Modules.TryGetValue(moduleId, out var moduleProgress) ? moduleProgress : null;
    }

    /// <summary>
    /// Persists the updated progress for a module back to UserSettings.
    /// </summary>
    public virtual void SaveModuleProgress(GuidedModuleProgress moduleProgress)
    {
        var progress = GetProgress();
        // Progress is keyed by the ModuleId of the passed object, so that value must be set. A
        // module already stored under that ID is replaced.
        progress.Modules[moduleProgress.ModuleId] = moduleProgress;
        _cachedProgress = progress;

        // The whole tree is serialized on every save, not just the module that changed.
        var json = JsonConvert.SerializeObject(progress);
        _clientInfo.SetUserSettingAndSave(
            UserSettingType.GuidedExperienceProgress,
            json
        );
    }

    /// <summary>
    /// Records completion of one step within a module.
    /// </summary>
    public virtual void MarkStepCompleted(string moduleId, string stepId)
    {
        var moduleProgress = GetModuleProgress(moduleId) ?? new GuidedModuleProgress { ModuleId = moduleId };
        // Repeated calls with the same step add it again or are ignored, depending on the
        // collection type of CompletedStepIds.
        moduleProgress.CompletedStepIds.Add(stepId);
        moduleProgress.LastAccessedDate = DateTime.UtcNow;
        SaveModuleProgress(moduleProgress);
    }

    /// <summary>
    /// Marks an entire module as completed.
    /// </summary>
    public virtual void MarkModuleCompleted(string moduleId, int moduleVersion)
    {
        var moduleProgress = GetModuleProgress(moduleId) ?? new GuidedModuleProgress { ModuleId = moduleId };
        moduleProgress.IsCompleted = true;
        moduleProgress.CompletedDate = DateTime.UtcNow;
        moduleProgress.LastAccessedDate = DateTime.UtcNow;
        // Records the version that was completed, so a caller can compare it with the current
        // module version.
        moduleProgress.ModuleVersion = moduleVersion;
        SaveModuleProgress(moduleProgress);
    }

    /// <summary>
    /// Records that the user dismissed/closed a module without completing it.
    /// </summary>
    public virtual void MarkModuleDismissed(string moduleId)
    {
        var moduleProgress = GetModuleProgress(moduleId) ?? new GuidedModuleProgress { ModuleId = moduleId };
        moduleProgress.IsDismissed = true;
        moduleProgress.LastAccessedDate = DateTime.UtcNow;
        SaveModuleProgress(moduleProgress);
    }

    /// <summary>
    /// Clears the dismissed flag for a module.
    /// </summary>
    public virtual void ClearModuleDismissed(string moduleId)
    {
        var moduleProgress = GetModuleProgress(moduleId);
        // Nothing is written when the module is unknown or is not dismissed, so no empty entry
        // gets created.
        if (moduleProgress != null && moduleProgress.IsDismissed)
        {
            moduleProgress.IsDismissed = false;
            SaveModuleProgress(moduleProgress);
        }
    }

    /// <summary>
    /// Updates the current step pointer for resume behavior.
    /// </summary>
    public virtual void UpdateCurrentStep(string moduleId, string stepId, Guid userId = default)
    {
        var moduleProgress = GetModuleProgress(moduleId) ?? new GuidedModuleProgress { ModuleId = moduleId };
        moduleProgress.CurrentStepId = stepId;
        moduleProgress.LastAccessedDate = DateTime.UtcNow;
        // The default Guid.Empty leaves any stored UserId unchanged.
        if (userId != Guid.Empty)
            moduleProgress.UserId = userId;
        SaveModuleProgress(moduleProgress);
    }

    /// <summary>
    /// Checks if a module has been completed.
    /// </summary>
    public virtual bool IsModuleCompleted(string moduleId)
    {
        var progress = GetModuleProgress(moduleId);
        // An untracked module counts as not completed.
        return progress?.IsCompleted == true;
    }

    /// <summary>
    /// Checks if a module was dismissed by the user.
    /// </summary>
    public virtual bool IsModuleDismissed(string moduleId)
    {
        var progress = GetModuleProgress(moduleId);
        return progress?.IsDismissed == true;
    }

    /// <summary>
    /// Returns true if the user has zero tracked modules.
    /// </summary>
    public virtual bool HasNoProgressData()
    {
        var progress = GetProgress();
        return progress.Modules.Count == 0;
    }

    /// <summary>
    /// Clears the cached progress so it's re-read from UserSettings.
    /// </summary>
    public virtual void InvalidateCache()
    {
        _cachedProgress = null;
    }

    /// <summary>
    /// Resets progress for a specific module, deleting all step completion, step answers,
    /// and module status data for that module.
    /// </summary>
    public virtual void ResetModuleProgress(string moduleId)
    {
        var progress = GetProgress();
        // Removing an ID that is not present changes nothing, but the tree is still saved.
        progress.Modules.Remove(moduleId);
        _cachedProgress = progress;

        var json = JsonConvert.SerializeObject(progress);
        _clientInfo.SetUserSettingAndSave(
            UserSettingType.GuidedExperienceProgress,
            json
        );
    }
}
