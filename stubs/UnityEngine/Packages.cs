// Stand-in for Unity's packages that the game uses: uGUI, TextMeshPro, the Event System, scene
// management, the render pipeline's Volume, the Video Player, Addressables and Unity.Mathematics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.Events
{
    /// <summary>
    /// Minimal versions of the package types the game uses. Events call their listeners in order
    /// from a copy of the list, and the input field ends its edit on Enter in LateUpdate. Scene
    /// loads and Addressables requests go through the Engine's queue and asset table and complete a
    /// frame later.
    /// </summary>
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        internal List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (var listener in listeners.ToList())
            {
                listener();
            }
        }

        /// <summary>A copy whose listeners on objects of a copied hierarchy point at their copies.</summary>
        internal UnityEvent CloneWith(Dictionary<Object, Object> map)
        {
            var copy = (UnityEvent)Activator.CreateInstance(GetType());
            foreach (var listener in listeners)
            {
                copy.listeners.Add(listener.Target is Object target && map.TryGetValue(target, out var mapped)
                    ? (UnityAction)Delegate.CreateDelegate(typeof(UnityAction), mapped, listener.Method)
                    : listener);
            }
            return copy;
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            listeners.Add(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (var listener in listeners.ToList())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class GraphicRaycaster : Behaviour
    {
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>One field has the focus; Enter in it ends the edit, in that frame's LateUpdate.</summary>
    public class TMP_InputField : MonoBehaviour
    {
        public class SubmitEvent : UnityEngine.Events.UnityEvent<string>
        {
        }

        private static TMP_InputField focusedField;
        private int focusFrame;

        public string text = "";
        public SubmitEvent onEndEdit = new SubmitEvent();

        public bool isFocused { get { return focusedField == this; } }

        /// <summary>Takes the focus; the Enter of the frame in which it does so is not this field's.</summary>
        public void ActivateInputField()
        {
            focusedField = this;
            focusFrame = Engine.frameCount;
        }

        private void LateUpdate()
        {
            if (isFocused && focusFrame < Engine.frameCount && (Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter)))
            {
                focusedField = null;
                onEndEdit.Invoke(text);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public static class SceneManager
    {
        /// <summary>Builds the scene the host registered under that name, at the next frame.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            Engine.sceneLoads.Add((sceneName, mode == LoadSceneMode.Additive));
        }
    }
}

namespace UnityEngine.Rendering
{
    public class VolumeComponent
    {
    }

    public class VolumeParameter<T>
    {
        public T value;

        public void Override(T x)
        {
            value = x;
        }
    }

    public sealed class ClampedFloatParameter : VolumeParameter<float>
    {
        /// <summary>
        /// min and max are ignored, so any value is kept as given; Unity's ClampedFloatParameter
        /// clamps it into the range.
        /// </summary>
        public ClampedFloatParameter(float value, float min, float max)
        {
            this.value = value;
        }
    }

    public sealed class VolumeProfile : Object
    {
        internal readonly List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// overrides is ignored, and a second component of the same type is simply added. Unity
        /// sets the parameters' override state from the argument and throws for a duplicate type.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var component = new T();
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public class Volume : Behaviour
    {
        public VolumeProfile profile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0, -100, 100);
    }
}

namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public string url;
        [NonSerialized] internal bool playing;

        public bool isPlaying { get { return playing; } }

        public void Play()
        {
            playing = true;
        }

        public void Stop()
        {
            playing = false;
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    internal sealed class Operation
    {
        internal int readyFrame;
        internal Object result;
    }

    /// <summary>Done at the frame after it was asked for; yieldable, as in Unity.</summary>
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal Operation operation;

        public bool IsDone { get { return Engine.frameCount >= operation.readyFrame; } }

        public AsyncOperationStatus Status
        {
            get { return !IsDone ? AsyncOperationStatus.None : operation.result is TObject ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed; }
        }

        public TObject Result { get { return IsDone && operation.result is TObject result ? result : default(TObject); } }

        public object Current { get { return null; } }
        public bool MoveNext() { return !IsDone; }
        public void Reset() { }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        /// <summary>Loads from the catalogue the host registered; an unknown key fails.</summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            Engine.assets.TryGetValue(key.ToString(), out var asset);
            if (asset == null)
            {
                Debug.LogError($"InvalidKeyException: No Location found for Key={key}");
            }
            return new AsyncOperationHandle<TObject> { operation = new Operation { readyFrame = Engine.frameCount + 1, result = asset } };
        }

        /// <summary>
        /// Does nothing here; Addressables lowers the asset's reference count.
        /// </summary>
        public static void Release<TObject>(TObject obj)
        {
        }
    }
}

namespace Unity.Mathematics
{
    /// <summary>A xorshift generator over a non-zero seed.</summary>
    public struct Random
    {
        public uint state;

        public Random(uint seed)
        {
            // A zero seed becomes 1 here; Unity.Mathematics treats a zero state as invalid and
            // reports it in its checks.
            state = seed == 0 ? 1u : seed;
        }

        private uint NextState()
        {
            uint t = state;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return t;
        }

        public float NextFloat(float min, float max)
        {
            float unit = (NextState() >> 9) * (1f / 8388608f);
            return min + unit * (max - min);
        }
    }
}
