// Stand-in for the Unity engine (UnityEngine): only the members that the plug-in and the example
// call. Nothing is drawn; log lines and the window's labels go to standard output.
namespace UnityEngine;

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

public class Object
{
}

public class Component : Object
{
    public GameObject gameObject;

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

    // Calls the named method on this component, public or not, as Unity does.
    public void SendMessage(string methodName) =>
        GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}

public class Behaviour : Component
{
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
    /// <summary>
    /// Runs the method on a thread-pool thread after a real-time delay; Unity runs it on the main
    /// thread after that much scaled game time.
    /// </summary>
    public void Invoke(string methodName, float time) =>
        Task.Delay(TimeSpan.FromSeconds(time)).ContinueWith(_ => SendMessage(methodName));
}

public class GameObject : Object
{
    private readonly List<Component> components = new List<Component>();

    public T AddComponent<T>() where T : Component, new()
    {
        T component = new T { gameObject = this };
        components.Add(component);
        // Only Awake is called; Unity also calls OnEnable right away and Start before the
        // component's first Update.
        component.SendMessage("Awake");
        return component;
    }

    public T GetComponent<T>() where T : Component => (T)components.Find(c => c is T);
}

public static class Debug
{
    public static void Log(object message) => System.Console.WriteLine(message);

    public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);

    public static void LogError(object message) => System.Console.WriteLine("Error: " + message);
}

public static class Application
{
    public static event Action quitting;

    public static void Quit()
    {
        Debug.Log("Application.Quit");
        quitting?.Invoke();
    }
}

public enum CursorLockMode
{
    None
}

public static class Cursor
{
    public static CursorLockMode lockState;
    public static bool visible = true;
}

public static class Screen
{
    public static int width = 1920;
    public static int height = 1080;
}

public struct Rect
{
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }
}

public struct Color
{
    public float r, g, b;

    public Color(float r, float g, float b)
    {
        this.r = r;
        this.g = g;
        this.b = b;
    }

    public static Color black => new Color(0f, 0f, 0f);
    public static Color magenta => new Color(1f, 0f, 1f);
}

public enum FontStyle
{
    Bold
}

public enum TextAnchor
{
    MiddleCenter
}

public class GUIStyleState
{
    public Color textColor;
}

public class GUIStyle
{
    public int fontSize;
    public FontStyle fontStyle;
    public TextAnchor alignment;
    public GUIStyleState normal = new GUIStyleState();
    public GUIStyleState hover = new GUIStyleState();

    public GUIStyle()
    {
    }

    /// <summary>
    /// Copies three fields, leaving normal and hover new; Unity's copy takes every setting of the
    /// style.
    /// </summary>
    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        alignment = other.alignment;
    }
}

public class GUISkin
{
    public GUIStyle window = new GUIStyle();
}

public static class GUI
{
    public delegate void WindowFunction(int id);

    private static readonly HashSet<string> shownLabels = new HashSet<string>();

    public static Color backgroundColor;
    public static GUISkin skin = new GUISkin();

    public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
    {
        func(id);
        return clientRect;
    }

    // Prints each label once; nobody clicks here.
    public static bool Button(Rect position, string text, GUIStyle style)
    {
        if (shownLabels.Add(text))
            Debug.Log("[GUI] " + text);
        return false;
    }
}
