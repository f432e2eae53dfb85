// Stand-in for the Unity engine: the objects, components, textures and sprites that the plugin
// and the example use. It renders nothing; ImageConversion decodes images with StbImageSharp.
using System;
using System.Collections.Generic;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, which makes a destroyed object compare equal to null, this stub does not
    /// override ==, so a destroyed component still compares as non-null.
    /// </summary>
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Unity destroys a component at the end of the frame, but this stub sends OnDestroy and
        /// removes the component at once. A GameObject or other non-component passed here is
        /// ignored, where Unity would destroy it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // The engine sends a destroyed behaviour its OnDestroy message and takes the component
            // off its object.
            Component component = obj as Component;
            if (component == null)
            {
                return;
            }

            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                behaviour.SendEngineMessage("OnDestroy");
            }

            component.gameObject.RemoveComponent(component);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            // Every object here is a UI object, so each one gets a RectTransform, as the engine
            // gives UI objects.
            transform = new RectTransform();
            transform.gameObject = this;
            _components.Add(transform);
        }

        public Transform transform { get; }

        public bool activeSelf
        {
            get { return _active; }
        }

        /// <summary>
        /// Unity sends OnEnable and OnDisable to the object's behaviours when it changes state, but
        /// this stub only sets the flag.
        /// </summary>
        public void SetActive(bool value)
        {
            _active = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            _components.Add(component);

            // The engine sends a new behaviour its Awake message as soon as it is added.
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                behaviour.SendEngineMessage("Awake");
            }

            return component;
        }

        internal void RemoveComponent(Component component)
        {
            _components.Remove(component);
        }

        internal void CollectComponents<T>(List<T> output, bool includeInactive) where T : Component
        {
            if (!_active && !includeInactive)
            {
                return;
            }

            for (int i = 0; i < _components.Count; i++)
            {
                T component = _components[i] as T;
                if (component != null)
                {
                    output.Add(component);
                }
            }

            for (int i = 0; i < transform.Children.Count; i++)
            {
                transform.Children[i].gameObject.CollectComponents(output, includeInactive);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> output = new List<T>();
            gameObject.CollectComponents(output, includeInactive);
            return output.ToArray();
        }
    }

    public class MonoBehaviour : Component
    {
        internal void SendEngineMessage(string methodName)
        {
            // Engine messages such as Awake and OnDestroy are found by name, private or public,
            // and are sent only where the behaviour declares them.
            MethodInfo method = GetType().GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                Type.EmptyTypes,
                null);
            if (method != null)
            {
                method.Invoke(this, null);
            }
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        internal List<Transform> Children
        {
            get { return _children; }
        }

        public void SetParent(Transform parent)
        {
            if (_parent != null)
            {
                _parent._children.Remove(this);
            }

            _parent = parent;
            if (_parent != null)
            {
                _parent._children.Add(this);
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }

        public Vector2 anchorMax { get; set; }

        public Vector2 pivot { get; set; }

        public Vector2 anchoredPosition { get; set; }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }

        public float y { get; set; }

        public float width { get; set; }

        public float height { get; set; }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white
        {
            get { return new Color(1f, 1f, 1f, 1f); }
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Clamp = 1
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }

        public int height { get; internal set; }

        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; private set; }

        /// <summary>
        /// This stub keeps only the rect and drops the texture, pivot and pixelsPerUnit, so the
        /// sprite has no link to its texture, unlike a Unity sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            Sprite sprite = new Sprite();
            sprite.rect = rect;
            return sprite;
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes PNG or JPEG bytes and resizes the texture to the image, as the engine does. Bytes
        /// that are not an image give false and leave the texture as it was.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                // StbImageSharp throws for unknown or damaged data, where the engine returns false.
                return false;
            }

            tex.width = image.Width;
            tex.height = image.Height;
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class Image : MonoBehaviour
    {
        public enum Type
        {
            Simple
        }

        public Sprite sprite { get; set; }

        public Type type { get; set; }

        public bool preserveAspect { get; set; }

        /// <summary>
        /// A new Image here starts with a zero, fully transparent color, whereas a Unity Image
        /// starts white.
        /// </summary>
        public Color color { get; set; }

        public RectTransform rectTransform
        {
            get { return (RectTransform)transform; }
        }
    }
}
