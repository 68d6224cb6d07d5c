using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds scene objects in code as the engine's scene loading does: GameObjects with their
/// components, and serialized fields set by name.
/// </summary>
public static class SceneKit
{
    /// <summary>
    /// A UI object under parent, centred at (x, y) with the given size.
    /// </summary>
    public static GameObject Node(string name, Transform parent, float x, float y, float width, float height, params Type[] components)
    {
        Type[] all = new Type[components.Length + 1];
        all[0] = typeof(RectTransform);
        components.CopyTo(all, 1);

        GameObject node = new GameObject(name, all);

        if (parent != null)
        {
            node.transform.SetParent(parent, false);
        }

        RectTransform rect = node.GetComponent<RectTransform>();
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        return node;
    }

    /// <summary>
    /// The screen: a root canvas that keeps its content root at 1280x720, fitted to the window.
    /// </summary>
    public static Transform Screen(string name, out GameObject canvas)
    {
        canvas = Node(name, null, 0f, 0f, 0f, 0f, typeof(Canvas), typeof(FixedAspectFitController));
        GameObject content = Node("Content", canvas.transform, 0f, 0f, 1280f, 720f);
        FixedAspectFitController fit = canvas.GetComponent<FixedAspectFitController>();
        Set(fit, "fitParentRect", canvas.GetComponent<RectTransform>());
        Set(fit, "gameContentRoot", content.GetComponent<RectTransform>());
        return content.transform;
    }

    /// <summary>
    /// Prefab templates are kept under an inactive holder, so they never run.
    /// </summary>
    public static Transform PrefabHolder()
    {
        GameObject holder = Node("Prefabs", null, 0f, 0f, 0f, 0f);
        holder.SetActive(false);
        return holder.transform;
    }

    public static TextMeshProUGUI Label(string name, Transform parent, string text, float x, float y, float width, float height)
    {
        TextMeshProUGUI label = Node(name, parent, x, y, width, height, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    public static Image Picture(string name, Transform parent, Sprite sprite, float x, float y, float width, float height)
    {
        Image image = Node(name, parent, x, y, width, height, typeof(Image)).GetComponent<Image>();
        image.sprite = sprite;
        return image;
    }

    /// <summary>
    /// A button with an image and, when label is given, a child text named Label.
    /// </summary>
    public static Button ButtonNode(string name, Transform parent, string label, Sprite sprite, float x, float y, float width, float height)
    {
        GameObject node = Node(name, parent, x, y, width, height, typeof(Image), typeof(Button));
        Image image = node.GetComponent<Image>();
        image.sprite = sprite;
        Button button = node.GetComponent<Button>();
        button.targetGraphic = image;

        if (label != null)
        {
            Label("Label", node.transform, label, 0f, 0f, width, height);
        }

        return button;
    }

    /// <summary>
    /// Sets a serialized field by name, as the engine's scene loading does.
    /// </summary>
    public static T Set<T>(T target, string field, object value)
    {
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);

            if (info != null)
            {
                info.SetValue(target, value);
                return target;
            }
        }

        throw new ArgumentException(target.GetType().Name + " has no field " + field);
    }
}
