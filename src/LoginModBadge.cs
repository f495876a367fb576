using System;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TSCustomLut;

/// <summary>
/// Adds this mod to the Login menu Copyright panel list (client map-based mod badge).
/// </summary>
internal sealed class LoginModBadge : IDisposable
{
    private const string LoginScene = "Login";
    private const string TargetObjectName = "Copyright Text";
    private const string Header = "Installed Mods:";
    private const string HeaderSuffix = "\n\n" + Header;

    private readonly string _entry;
    private readonly string _entryPrefix;
    private readonly ManualLogSource _log;
    private TMP_Text _target;
    private bool _addedHeader;

    /// <summary>
    /// Example: name "Foo" and version "1.0" give the entry "\n&lt;indent=5%&gt;Foo -
    /// 1.0&lt;/indent&gt;". The prefix omits the version, so any version already listed blocks a
    /// duplicate.
    /// </summary>
    public LoginModBadge(string modName, string modVersion, ManualLogSource log)
    {
        var name = modName.Trim();
        var version = modVersion.Trim();
        _entry = "\n<indent=5%>" + name + " - " + version + "</indent>";
        _entryPrefix = "<indent=5%>" + name + " - ";
        _log = log;

        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
        Apply(SceneManager.GetActiveScene());
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode) => Apply(scene);

    private void OnSceneUnloaded(Scene scene)
    {
        if (scene.name != LoginScene)
            return;

        // Do not mutate the TMP text on unload; the object may already be destroyed.
        _target = null;
        _addedHeader = false;
    }

    private void Apply(Scene scene)
    {
        if (!scene.IsValid() || scene.name != LoginScene)
            return;

        try
        {
            foreach (var tmp in UnityEngine.Object.FindObjectsOfType<TMP_Text>(true))
            {
                if (tmp == null || tmp.name != TargetObjectName || tmp.gameObject.scene != scene)
                    continue;

                var text = tmp.text ?? string.Empty;
                if (text.IndexOf(_entryPrefix, StringComparison.OrdinalIgnoreCase) >= 0)
                    return;

                _target = tmp;
                // The header is added only when no case-insensitive "Installed Mods:" already
                // exists.
                _addedHeader = text.IndexOf(Header, StringComparison.OrdinalIgnoreCase) < 0;
                tmp.text = text + (_addedHeader ? HeaderSuffix : string.Empty) + _entry;
                return;
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning("Could not register login screen mod badge: " + ex.Message);
        }
    }

    public void Dispose()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneUnloaded -= OnSceneUnloaded;

        if (_target == null)
            return;

        try
        {
            var text = _target.text ?? string.Empty;
            // Exact ordinal match on this badge's own entry. The header is stripped only if this
            // badge added it and it is now left trailing.
            var idx = text.IndexOf(_entry, StringComparison.Ordinal);
            if (idx >= 0)
            {
                text = text.Remove(idx, _entry.Length);
                if (_addedHeader && text.EndsWith(HeaderSuffix, StringComparison.Ordinal))
                    text = text.Substring(0, text.Length - HeaderSuffix.Length);
                _target.text = text;
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning("Could not remove login screen mod badge: " + ex.Message);
        }

        _target = null;
        _addedHeader = false;
    }
}
