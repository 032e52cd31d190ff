/*
 * Holds an editable blob of "pose?action" entries joined by '&', where an action is one key code
 * or a '!'-led list of key codes to release. Lookups find the first "pose?..." text by regex.
 * SetPressMapping rewrites or appends a pose's entry, then UpdateRelatedDown and PatchDown keep
 * the matching Down pose's release list naming the keys that side now presses. ToDisplay and
 * FromDisplay convert between key codes and ButtonChoices labels. The static ResolveAction
 * searches any blob by pose name, ignoring case, without an instance.
 */
using System.Text.RegularExpressions;

namespace VGamepad.Core.Settings;

/// <summary>
/// Parses and edits the body-tracker trigger blob: <c>pose?action</c> entries joined by <c>&amp;</c>.
/// </summary>
public sealed class BodyTrackerConfig
{
    private string _blob;

    public static readonly (string Pose, string Label)[] PressMappings =
    [
        ("left_handUp", "Left Hand Left"),
        ("right_handUp", "Right Hand Right"),
        ("both_handUp", "Both Hands Sides"),
        ("left_handUpUp", "Left Hand Up"),
        ("right_handUpUp", "Right Hand Up"),
        ("both_handUpUp", "Both Hands Up"),
        ("left_handForward", "Left Hand Forward"),
        ("right_handForward", "Right Hand Forward"),
        ("left_footLeft", "Left Foot Left"),
        ("right_footRight", "Right Foot Right"),
        ("left_footUp", "Left Foot Up"),
        ("right_footUp", "Right Foot Up"),
        ("sit", "Sit"),
    ];

    public static readonly string[] ButtonChoices =
    [
        "A / Cross",
        "B / Circle",
        "X / Square",
        "Y / Triangle",
        "RB / Shoulder Right",
        "LB / Shoulder Left",
        "RT / Right Trigger",
        "LT / Left Trigger",
        "UP",
        "DOWN",
        "LEFT",
        "RIGHT",
        "SELECT / Share",
        "START / Options",
    ];

    /// <summary>
    /// Down entries such as "right_handDown?!Y!NR!Menu!RB!NU" list, after '!', the keys their
    /// side's Up, Forward and both-hands poses press.
    /// </summary>
    public const string DefaultBlob =
        "left_handUp?NL&right_handUp?NR&sit?ND&left_handForward?X&right_handForward?Y&right_handDown?!Y!NR!Menu!RB!NU&left_handDown?!X!NL!Menu!LB!NU&left_footUp?B&right_footUp?A&left_footDown?!B!LT!ND&right_footDown?!A!RT!ND&left_footLeft?LT&right_footRight?RT&both_handUp?Menu&left_handUpUp?LB&right_handUpUp?RB&both_handUpUp?NU";

    public BodyTrackerConfig(string blob)
    {
        // A null or blank blob starts from DefaultBlob.
        _blob = string.IsNullOrWhiteSpace(blob) ? DefaultBlob : blob;
    }

    /// <summary>Raw trigger blob.</summary>
    public string Blob => _blob;

    /// <summary>
    /// Returns the text after '?' in the first match, up to the next '&amp;'; for "left_handUp" in
    /// the default blob this is "NL", and "" when the pose is absent.
    /// </summary>
    public string GetAction(string pose)
    {
        var m = Regex.Match(_blob, Regex.Escape(pose) + @"\?[^&]*");
        if (!m.Success)
            return "";
        var parts = m.Value.Split('?', 2);
        return parts.Length > 1 ? parts[1] : "";
    }

    public string GetDisplayChoice(string pose)
    {
        var action = GetAction(pose);
        // For a release list, only its first key is shown: "!Y!NR!Menu!RB!NU" becomes "Y",
        // displayed as "Y / Triangle".
        if (action.StartsWith('!'))
            action = action.TrimStart('!').Split('!')[0];
        return ToDisplay(action);
    }

    public void SetPressMapping(string pose, string displayChoice)
    {
        var key = FromDisplay(displayChoice);
        if (string.IsNullOrEmpty(key))
            return;

        var match = Regex.Match(_blob, Regex.Escape(pose) + @"\?[^&]*");
        string oldKey = "";
        if (match.Success)
        {
            // oldKey is the pose's current action, or "" when the pose had no entry; PatchDown
            // uses it to find the key to rename.
            oldKey = match.Value.Split('?').LastOrDefault() ?? "";
            if (oldKey != key)
            {
                // Replaces every match of the pattern, not only the first.
                _blob = Regex.Replace(_blob, Regex.Escape(pose) + @"\?[^&]*", $"{pose}?{key}");
            }
        }
        else
        {
            // A new pose is appended as another '&' entry.
            _blob = _blob + $"&{pose}?{key}";
        }

        // Runs even when the key is unchanged, so the Down entry still gains newKey if it lacks
        // it.
        UpdateRelatedDown(pose, oldKey, key);
    }

    public void ResetToDefault() => _blob = DefaultBlob;

    public static string ResolveAction(string blob, string poseName)
    {
        if (string.IsNullOrWhiteSpace(blob) || string.IsNullOrWhiteSpace(poseName))
            return "";
        // The first token whose name equals poseName, ignoring case, wins; tokens without '?' or
        // starting with it are skipped.
        foreach (var token in blob.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var q = token.IndexOf('?');
            if (q <= 0)
                continue;
            if (string.Equals(token[..q], poseName, StringComparison.OrdinalIgnoreCase))
                return token[(q + 1)..];
        }

        return "";
    }

    /// <summary>
    /// Unknown codes, including "", come back unchanged.
    /// </summary>
    public static string ToDisplay(string key) => key switch
    {
        "NU" => "UP",
        "ND" => "DOWN",
        "NL" => "LEFT",
        "NR" => "RIGHT",
        "Menu" => "START / Options",
        "View" => "SELECT / Share",
        "A" => "A / Cross",
        "B" => "B / Circle",
        "X" => "X / Square",
        "Y" => "Y / Triangle",
        "RB" => "RB / Shoulder Right",
        "LB" => "LB / Shoulder Left",
        "RT" => "RT / Right Trigger",
        "LT" => "LT / Left Trigger",
        _ => key,
    };

    /// <summary>
    /// Directions must match exactly, while other labels match by leading letters, so every
    /// ButtonChoices label maps back to the code ToDisplay gave it. Text matching none of these,
    /// such as a raw "NU" or "Menu", is returned as is.
    /// </summary>
    public static string FromDisplay(string display)
    {
        if (string.IsNullOrWhiteSpace(display))
            return "";
        if (display == "UP") return "NU";
        if (display == "DOWN") return "ND";
        if (display == "LEFT") return "NL";
        if (display == "RIGHT") return "NR";
        if (display.StartsWith("START", StringComparison.Ordinal)) return "Menu";
        if (display.StartsWith("SELECT", StringComparison.Ordinal)) return "View";
        if (display.StartsWith("A", StringComparison.Ordinal)) return "A";
        if (display.StartsWith("B", StringComparison.Ordinal)) return "B";
        if (display.StartsWith("X", StringComparison.Ordinal)) return "X";
        if (display.StartsWith("Y", StringComparison.Ordinal)) return "Y";
        if (display.StartsWith("RB", StringComparison.Ordinal)) return "RB";
        if (display.StartsWith("LB", StringComparison.Ordinal)) return "LB";
        if (display.StartsWith("RT", StringComparison.Ordinal)) return "RT";
        if (display.StartsWith("LT", StringComparison.Ordinal)) return "LT";
        return display;
    }

    private void UpdateRelatedDown(string pose, string oldKey, string newKey)
    {
        // Up, Forward and UpUp poses map to their side's Down pose; poses like "sit" get null and
        // change no Down entry.
        string? downPose = pose switch
        {
            "left_handUp" or "left_handForward" or "left_handUpUp" => "left_handDown",
            "right_handUp" or "right_handForward" or "right_handUpUp" => "right_handDown",
            "both_handUp" or "both_handUpUp" => null,
            "left_footUp" or "left_footLeft" => "left_footDown",
            "right_footUp" or "right_footRight" => "right_footDown",
            _ => null,
        };

        // Both-hands poses patch both hand Down entries instead of one.
        if (pose is "both_handUp" or "both_handUpUp")
        {
            PatchDown("left_handDown", oldKey, newKey);
            PatchDown("right_handDown", oldKey, newKey);
            return;
        }

        if (downPose is null)
            return;

        PatchDown(downPose, oldKey, newKey);
    }

    /// <summary>
    /// Keeps each Down pose releasing the keys its Up poses press. The old "!key" is renamed unless
    /// another pose released by this Down pose still presses it, the new key is added if absent, or
    /// a new Down entry is created.
    /// </summary>
    private void PatchDown(string downPose, string oldKey, string newKey)
    {
        var m = Regex.Match(_blob, Regex.Escape(downPose) + @"\?[^&]*");
        if (m.Success)
        {
            var replacedMapping = m.Value;
            // "left_handDown" gives side "left_hand"; hand sides also count both_hand poses as
            // pressing their keys.
            var side = downPose[..^"Down".Length];
            bool oldKeyStillPressed = _blob.Split('&').Any(t => t.EndsWith("?" + oldKey) &&
                (t.StartsWith(side) || (side.EndsWith("_hand") && t.StartsWith("both_hand"))));
            if (!string.IsNullOrEmpty(oldKey) && oldKey != newKey && replacedMapping.Contains("!" + oldKey) && !oldKeyStillPressed)
            {
                // Example: after left_handForward changes from X to A, no left or both hand pose
                // still ends "?X", so "left_handDown?!X!NL!Menu!LB!NU" becomes
                // "left_handDown?!A!NL!Menu!LB!NU".
                var newMapping = replacedMapping.Replace("!" + oldKey, "!" + newKey);
                _blob = _blob.Replace(replacedMapping, newMapping);
            }
            else if (!replacedMapping.Split('!').Contains(newKey))
            {
                // Otherwise newKey is only appended, leaving oldKey in place while another pose
                // still presses it.
                _blob = _blob.Replace(replacedMapping, replacedMapping + "!" + newKey);
            }
        }
        else
        {
            // With no Down entry, one is created that releases only newKey.
            _blob = _blob + $"&{downPose}?!{newKey}";
        }
    }
}
