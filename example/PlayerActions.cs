/*
 * Turns one typed line into one player action against the running scene. Run splits the line and
 * stops on quit; Do handles look, wait, size and key itself and, for the other verbs, checks the
 * word count and number, resolves the name with Find and hands the object to the matching
 * EnginePlayer call. A frame is run after a successful action, so its effects show in the next
 * look. Find and Look walk the same trees, every scene root and its children, by path names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The player's actions, one a line: they find the named object in the loaded scene, hand the
/// action to the engine stand-in and run a frame. look prints the screen as text.
/// </summary>
public static class PlayerActions
{
    public const string Usage =
        "Actions: click NAME, hover NAME, leave NAME, drag NAME DY, scroll NAME DY, slide NAME VALUE, "
        + "key w, wait SECONDS, size W H, look, quit. NAME may be a path of names joined by '/'.";

    /// <summary>
    /// Runs one line and prints what can't be done; returns false on quit.
    /// </summary>
    public static bool Run(string line)
    {
        // Splits on spaces and tabs and drops empty words, so a blank line gives none and a name
        // can't hold a space.
        string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        if (words.Length == 0)
        {
            return true;
        }

        // Only the first word is checked, so quit followed by anything still ends the loop.
        if (words[0] == "quit")
        {
            return false;
        }

        string why = Do(words);

        if (why != null)
        {
            Console.WriteLine(why);
        }

        return true;
    }

    /// <summary>
    /// Does one action; returns null when done, else why it can't be done.
    /// </summary>
    public static string Do(string[] words)
    {
        string verb = words[0];

        if (verb == "look" && words.Length == 1)
        {
            Console.Write(Look());
            return null;
        }

        if (verb == "wait" && words.Length == 2 && TryNumber(words[1], out float seconds))
        {
            // wait hands all the seconds to EnginePlayer.Run, without the extra RunFrame that size
            // and key add.
            EnginePlayer.Run(seconds);
            return null;
        }

        if (verb == "size" && words.Length == 3 && TryNumber(words[1], out float width) && TryNumber(words[2], out float height))
        {
            EnginePlayer.SetScreenSize(width, height);
            EnginePlayer.RunFrame();
            return null;
        }

        if (verb == "key" && words.Length == 2)
        {
            if (words[1] != "w")
            {
                return "only the w key is read by the game";
            }

            EnginePlayer.PressKey("w");
            EnginePlayer.RunFrame();
            return null;
        }

        // drag, scroll and slide take a name and a number, other verbs a name alone: drag
        // ShopScroll -100 passes with number -100, while click A B has three words and gets Usage.
        bool withNumber = verb == "drag" || verb == "scroll" || verb == "slide";
        float number = 0f;

        if (words.Length != (withNumber ? 3 : 2) || (withNumber && !TryNumber(words[2], out number)))
        {
            return Usage;
        }

        string why = Find(words[1], out GameObject target);

        if (why != null)
        {
            return why;
        }

        // An unknown verb with one word after it reaches here only after Find, so a missing name
        // is reported before Usage.
        switch (verb)
        {
            case "click": why = EnginePlayer.Click(target); break;
            case "hover": why = EnginePlayer.Hover(target); break;
            case "leave": why = EnginePlayer.Leave(target); break;
            case "drag": why = EnginePlayer.Drag(target, number); break;
            case "scroll": why = EnginePlayer.Scroll(target, number); break;
            case "slide": why = EnginePlayer.Slide(target, number); break;
            default: return Usage;
        }

        // A frame runs only when the action was accepted; a refused action returns its reason and
        // runs none.
        if (why == null)
        {
            EnginePlayer.RunFrame();
        }

        return why;
    }

    /// <summary>
    /// Finds the one active object whose path of names ends with name, or the first of several
    /// that share one path; a clone may be named without its "(Clone)".
    /// </summary>
    public static string Find(string name, out GameObject found)
    {
        found = null;
        List<GameObject> matches = new List<GameObject>();
        List<string> paths = new List<string>();
        bool anyInactive = false;

        foreach (GameObject root in EnginePlayer.SceneRoots)
        {
            Collect(root.transform, "", name, matches, paths, ref anyInactive);
        }

        // Several matches are fine when they share one full path, as with clones under one parent;
        // the first found in tree order wins.
        if (matches.Count > 0 && paths.TrueForAll(path => path == paths[0]))
        {
            found = matches[0];
            return null;
        }

        if (matches.Count > 0)
        {
            return name + " is ambiguous: " + string.Join(", ", paths);
        }

        // Not active is reported only when no active object matched at all.
        return anyInactive ? name + " is not active" : "no object named " + name;
    }

    private static void Collect(Transform node, string parentPath, string name, List<GameObject> matches, List<string> paths, ref bool anyInactive)
    {
        string path = parentPath + node.gameObject.name;
        string plain = path.Replace("(Clone)", "");

        // Matching is by whole path segments: Alpha matches a path ending /Alpha but not
        // /AlphaUnit, and (Clone) is dropped anywhere in the path, so X finds Parent/X(Clone).
        if (path == name || path.EndsWith("/" + name) || plain == name || plain.EndsWith("/" + name))
        {
            if (node.gameObject.activeInHierarchy)
            {
                matches.Add(node.gameObject);
                paths.Add(path);
            }
            else
            {
                anyInactive = true;
            }
        }

        // Children are searched even under an inactive node; there they can only set anyInactive,
        // since activeInHierarchy is false for them.
        for (int i = 0; i < node.childCount; i++)
        {
            Collect(node.GetChild(i), path + "/", name, matches, paths, ref anyInactive);
        }
    }

    /// <summary>
    /// The screen as text: each active object that shows something, indented by depth, with its
    /// text, sprite, fill, animator, scale, slider value, scroll position and whether its button can be clicked. Nothing under a
    /// CanvasGroup whose alpha is 0.
    /// </summary>
    public static string Look()
    {
        StringBuilder screen = new StringBuilder();

        foreach (GameObject root in EnginePlayer.SceneRoots)
        {
            LookAt(root.transform, 0, screen);
        }

        return screen.ToString();
    }

    private static void LookAt(Transform node, int depth, StringBuilder screen)
    {
        GameObject shown = node.gameObject;
        CanvasGroup group = shown.GetComponent<CanvasGroup>();

        // Returning before the child loop drops the whole subtree, not just this node.
        if (!shown.activeInHierarchy || (group != null && group.alpha <= 0f))
        {
            return;
        }

        List<string> parts = new List<string>();
        TextMeshProUGUI textMesh = shown.GetComponent<TextMeshProUGUI>();
        Text text = shown.GetComponent<Text>();
        Image image = shown.GetComponent<Image>();
        Animator animator = shown.GetComponent<Animator>();
        Button button = shown.GetComponent<Button>();
        Slider slider = shown.GetComponent<Slider>();
        ScrollRect scroll = shown.GetComponent<ScrollRect>();

        if (textMesh != null && textMesh.enabled && !string.IsNullOrEmpty(textMesh.text))
        {
            parts.Add("\"" + textMesh.text.Replace("\n", " | ") + "\"");
        }

        if (text != null && text.enabled && !string.IsNullOrEmpty(text.text))
        {
            parts.Add("\"" + text.text.Replace("\n", " | ") + "\"");
        }

        if (image != null && image.enabled && image.sprite != null)
        {
            // Fill shows only below 1, with two decimals: a fillAmount of 0.5 prints sprite=gauge
            // fill=0.50.
            parts.Add("sprite=" + image.sprite.name + (image.fillAmount < 1f ? " fill=" + image.fillAmount.ToString("0.00", CultureInfo.InvariantCulture) : ""));
        }

        if (animator != null && animator.enabled && animator.runtimeAnimatorController != null)
        {
            string triggers = string.Join(",", animator.PendingTriggers);
            parts.Add("anim=" + animator.runtimeAnimatorController.name + (triggers.Length > 0 ? "[" + triggers + "]" : ""));
        }

        // Only x is checked and printed, with up to three decimals, for example scale=1.25.
        if (node.localScale.x != 1f)
        {
            parts.Add("scale=" + node.localScale.x.ToString("0.###", CultureInfo.InvariantCulture));
        }

        if (slider != null)
        {
            parts.Add("value=" + slider.value.ToString("0.00", CultureInfo.InvariantCulture));
        }

        if (scroll != null && scroll.content != null)
        {
            parts.Add("scroll=" + scroll.content.anchoredPosition.y.ToString("0.##", CultureInfo.InvariantCulture));
        }

        if (button != null)
        {
            parts.Add(EnginePlayer.WhyNotClickable(shown) == null ? "(click)" : "(locked)");
        }

        // A node with nothing to show prints no line, yet its children keep depth + 1, so
        // indentation can skip a level.
        if (parts.Count > 0)
        {
            screen.Append(new string(' ', depth * 2)).Append(shown.name).Append(' ').AppendLine(string.Join(" ", parts));
        }

        for (int i = 0; i < node.childCount; i++)
        {
            LookAt(node.GetChild(i), depth + 1, screen);
        }
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Float: 0.5 and -1e2 parse, 0,5 does not.
    /// </summary>
    private static bool TryNumber(string word, out float value)
    {
        return float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
