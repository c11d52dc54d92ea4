// Stand-in for Unity's Addressables, ResourceManager handles and UI components.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        internal static readonly Dictionary<string, Object> Assets = new();

        /// <summary>Completes at once; a missing address fails with a null result.</summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
            Assets.TryGetValue(key as string ?? "", out var asset) && asset is T found
                ? new AsyncOperationHandle<T>(found)
                : new AsyncOperationHandle<T>(null);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T> : IEnumerator, IAsyncDone
    {
        /// <summary>
        /// This handle is finished as soon as it is made and wraps no running operation, so a
        /// failed load shows only as a null Result, where Unity also reports a Failed status.
        /// </summary>
        public AsyncOperationHandle(T result) => Result = result;
        public T Result { get; }
        public object Current => null;
        public bool MoveNext() => false;
        public void Reset() { }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public Selectable selectOnUp, selectOnDown;
    }

    public class Selectable : MonoBehaviour
    {
        [SerializeField] private Navigation m_Navigation;
        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
        public bool interactable = true;
    }

    public class Button : Selectable { }

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, BottomLeft = 1025, Center = 514 }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing;
        public float fontSizeMin, fontSizeMax;
        public void SetText(string value) => text = value;
    }
}
