// Stand-in for Unity's engine, written from this project's calls: events, UI controls, pointer events,
// TextMesh Pro text and scene management. Nothing is laid out or drawn.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);

        public void Invoke()
        {
            foreach (var l in _listeners.ToArray()) l();
        }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (var l in _listeners.ToArray()) l(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    /// <summary>Sends a pointer event to every enabled handler on a target, as the event system does.</summary>
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter((PointerEventData)d);
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit((PointerEventData)d);

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy) return false;
            bool sent = false;
            foreach (var c in target._components.ToArray())
            {
                if (!(c is T handler) || c._destroyed || c is Behaviour b && !b.enabled) continue;
                functor(handler, eventData);
                sent = true;
            }
            return sent;
        }
    }

    public class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() => enabled && gameObject.activeInHierarchy;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public class EventSystem : UIBehaviour
    {
        readonly HashSet<int> _overUI = new HashSet<int>();

        public static EventSystem current { get; private set; }

        /// <summary>Host's part: mark a pointer id (-1 the mouse, else a finger) as over UI or not.</summary>
        public void SetPointerOverUI(int pointerId, bool over)
        {
            if (over) _overUI.Add(pointerId);
            else _overUI.Remove(pointerId);
        }

        public bool IsPointerOverGameObject(int pointerId) => _overUI.Contains(pointerId);

        protected virtual void OnEnable()
        {
            if (current == null) current = this;
        }

        protected virtual void OnDisable()
        {
            if (current == this) current = null;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        /// <summary>
        /// This stub fires onClick for any click it receives. Unity's Button also requires the left
        /// mouse button, but this PointerEventData has no field for that.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && interactable) onClick.Invoke();
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        bool _isOn;

        public ToggleEvent onValueChanged { get; } = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        float _min;
        float _max = 1f;
        bool _wholeNumbers;
        float _value;

        public SliderEvent onValueChanged { get; } = new SliderEvent();

        public float minValue { get => _min; set { _min = value; Set(_value); } }
        public float maxValue { get => _max; set { _max = value; Set(_value); } }
        public bool wholeNumbers { get => _wholeNumbers; set { _wholeNumbers = value; Set(_value); } }

        public float value
        {
            get => _value;
            set => Set(value);
        }

        void Set(float input)
        {
            float v = Mathf.Clamp(input, _min, _max);
            if (_wholeNumbers) v = Mathf.RoundToInt(v);
            if (v == _value) return;
            _value = v;
            onValueChanged.Invoke(v);
        }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Strikethrough = 64
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_GlowColor = Shader.PropertyToID("_GlowColor");
        public static readonly int ID_GlowOffset = Shader.PropertyToID("_GlowOffset");
        public static readonly int ID_GlowInner = Shader.PropertyToID("_GlowInner");
        public static readonly int ID_GlowOuter = Shader.PropertyToID("_GlowOuter");
        public static readonly int ID_GlowPower = Shader.PropertyToID("_GlowPower");
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        static readonly Regex Tags = new Regex("<[^>]*>");

        Material _sharedMaterial;
        Material _fontMaterial;

        public string text { get; set; } = "";
        public FontStyles fontStyle { get; set; }
        public float fontSize { get; set; } = 36f;

        public Material fontSharedMaterial
        {
            get => _sharedMaterial;
            set
            {
                _sharedMaterial = value;
                _fontMaterial = null;
            }
        }

        /// <summary>This text's own copy of its material, made on the first get.</summary>
        public Material fontMaterial
        {
            get
            {
                if (_fontMaterial == null)
                {
                    _fontMaterial = new Material(_sharedMaterial);
                    _sharedMaterial = _fontMaterial;
                }
                return _fontMaterial;
            }
            set
            {
                _fontMaterial = value;
                _sharedMaterial = value;
            }
        }

        /// <summary>The width of the text on one line, markup left out: half the font size a character.</summary>
        public float preferredWidth => Tags.Replace(text ?? "", "").Length * fontSize * 0.5f;

        /// <summary>
        /// The body is empty here. In TextMesh Pro this call regenerates the text mesh and its text
        /// info immediately.
        /// </summary>
        public void ForceMeshUpdate()
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        public static void LoadScene(string sceneName)
        {
            int index = Engine.SceneIndex(sceneName);
            if (index < 0)
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            Engine.RequestScene(index);
        }

        public static void LoadScene(int sceneBuildIndex) => Engine.RequestScene(sceneBuildIndex);

        public static Scene GetActiveScene() => Engine._activeScene < 0
            ? new Scene { name = "", buildIndex = -1 }
            : new Scene { name = Engine._scenes[Engine._activeScene].name, buildIndex = Engine._activeScene };
    }
}
