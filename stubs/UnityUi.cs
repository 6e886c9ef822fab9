// Stand-in for Unity's uGUI (UnityEngine.UI), EventSystems, TextCore and TextMeshPro (TMPro).
// Components keep the values set on them; nothing is laid out or drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable) => texture.LoadImage(data);
        public static bool LoadImage(Texture2D texture, byte[] data) => texture.LoadImage(data);
    }
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Unlike Unity, which derives the rect from the parent's size when the anchors differ,
        /// this stub builds it from sizeDelta and pivot alone; for example, a size of (100, 40)
        /// with the default pivot gives a rect of (-50, -20, 100, 40).
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
        public void SetSizeWithCurrentAnchors(Axis axis, float size) { var s = sizeDelta; s[(int)axis] = size; sizeDelta = s; }
        public enum Axis { Horizontal, Vertical }
    }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action a) => listeners.Add(a);
        public void RemoveListener(Action a) => listeners.Remove(a);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var a in listeners.ToArray()) a(); }
    }
    public class UnityEvent<T>
    {
        readonly List<Action<T>> listeners = new List<Action<T>>();
        public void AddListener(Action<T> a) => listeners.Add(a);
        public void RemoveListener(Action<T> a) => listeners.Remove(a);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T v) { foreach (var a in listeners.ToArray()) a(v); }
    }
    public delegate void UnityAction();
}

namespace UnityEngine.UI
{
    public class UIBehaviour : MonoBehaviour { }
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public virtual Texture mainTexture => null;
        public void SetVerticesDirty() { }
        public void SetAllDirty() { }
        public void SetMaterialDirty() { }
        /// <summary>
        /// This method does nothing, while Unity fades the CanvasRenderer alpha over the duration.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { }
        protected virtual void OnPopulateMesh(VertexHelper vh) { }
        protected virtual void OnRectTransformDimensionsChange() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }
    public class MaskableGraphic : Graphic { public bool maskable { get; set; } = true; }
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public override Texture mainTexture => sprite?.texture;
        /// <summary>
        /// This method does nothing here, while Unity resizes the RectTransform to the sprite's
        /// pixel size.
        /// </summary>
        public void SetNativeSize() { }
    }
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
        public override Texture mainTexture => texture;
    }
    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
    }
    public class BaseMeshEffect : UIBehaviour { public virtual void ModifyMesh(VertexHelper vh) { } }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, .5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
    }
    public class Outline : Shadow { }
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
    }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool on;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn { get => on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void Set(bool value, bool sendCallback) { if (on == value) return; on = value; if (sendCallback) onValueChanged.Invoke(value); }
        public Graphic graphic { get; set; }
    }
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        float v;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public float value { get => v; set { float c = Mathf.Clamp(wholeNumbers ? Mathf.Round(value) : value, minValue, maxValue); if (c == v) return; v = c; onValueChanged.Invoke(c); } }
        /// <summary>
        /// Unlike Unity, which clamps and rounds here as the value setter does, this stub stores
        /// the value unchecked.
        /// </summary>
        public void SetValueWithoutNotify(float value) => v = value;
    }
    public class InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        string t = "";
        public SubmitEvent onValueChanged { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public string text { get => t; set { t = value ?? ""; onValueChanged.Invoke(t); } }
    }
    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1; public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1; public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1; public float flexibleHeight { get; set; } = -1;
        public bool ignoreLayout { get; set; }
    }
    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> vertices = new List<UIVertex>(); readonly List<int> indices = new List<int>();
        public int currentVertCount => vertices.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(Vector3 p, Color32 c, Vector2 uv) => vertices.Add(new UIVertex { position = p, color = c, uv0 = uv });
        public void AddVert(UIVertex v) => vertices.Add(v);
        public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
        public void PopulateUIVertex(ref UIVertex v, int i) => v = vertices[i];
        public void SetUIVertex(UIVertex v, int i) => vertices[i] = v;
        public void Dispose() { }
    }
    /// <summary>
    /// No layout is computed in this stub, so the call changes no sizes or positions.
    /// </summary>
    public static class LayoutRebuilder { public static void ForceRebuildLayoutImmediate(RectTransform r) { } }
}

namespace UnityEngine
{
    public struct UIVertex { public Vector3 position, normal; public Color32 color; public Vector4 uv0, uv1; }
}

namespace UnityEngine.EventSystems
{
    public class BaseInputModule : MonoBehaviour { public virtual void Process() { } }
    public class StandaloneInputModule : BaseInputModule { public override void Process() { } }
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject g) => currentSelectedGameObject = g;
        /// <summary>
        /// This always gives false, whereas Unity raycasts against the current pointer.
        /// </summary>
        public bool IsPointerOverGameObject() => false;
        public bool sendNavigationEvents { get; set; } = true;
    }
}

namespace UnityEngine.TextCore
{
    public struct GlyphRect
    {
        public int x, y, width, height;
        public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
    public struct GlyphMetrics
    {
        public float width, height, horizontalBearingX, horizontalBearingY, horizontalAdvance;
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance) { this.width = width; this.height = height; horizontalBearingX = bearingX; horizontalBearingY = bearingY; horizontalAdvance = advance; }
    }
    public class Glyph
    {
        public uint index; public GlyphMetrics metrics; public GlyphRect glyphRect; public float scale; public int atlasIndex;
        public Glyph(uint index, GlyphMetrics metrics, GlyphRect rect, float scale, int atlasIndex) { this.index = index; this.metrics = metrics; glyphRect = rect; this.scale = scale; this.atlasIndex = atlasIndex; }
    }
    public struct FaceInfo
    {
        public string familyName, styleName;
        public int pointSize;
        public float scale, lineHeight, ascentLine, capLine, meanLine, baseline, descentLine, tabWidth, superscriptSize, subscriptSize, underlineOffset, underlineThickness, strikethroughOffset;
    }
}

namespace TMPro
{
    using UnityEngine.TextCore;
    using UnityEngine;

    public enum AtlasPopulationMode { Static, Dynamic }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516, Bottom = 1026, Midline = 4610, Justified = 520 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }

    public class TMP_Character
    {
        public uint unicode; public Glyph glyph; public uint glyphIndex;
        public TMP_Character(uint unicode, Glyph glyph) { this.unicode = unicode; this.glyph = glyph; glyphIndex = glyph.index; }
    }

    public class TMP_FontAsset : ScriptableObject
    {
        string m_Version; FaceInfo m_FaceInfo; List<Glyph> m_GlyphTable = new List<Glyph>(); List<TMP_Character> m_CharacterTable = new List<TMP_Character>();
        int m_AtlasWidth, m_AtlasHeight, m_AtlasPadding;
        Dictionary<uint, TMP_Character> lookup = new Dictionary<uint, TMP_Character>();
        public Material material { get; set; }
        public Texture2D[] atlasTextures { get; set; }
        public Texture2D atlasTexture => atlasTextures?.FirstOrDefault();
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        public FaceInfo faceInfo => m_FaceInfo;
        public List<Glyph> glyphTable => m_GlyphTable;
        public List<TMP_Character> characterTable => m_CharacterTable;
        public int atlasWidth => m_AtlasWidth;
        public int atlasHeight => m_AtlasHeight;
        public int atlasPadding => m_AtlasPadding;
        public string version => m_Version;
        public Dictionary<uint, TMP_Character> characterLookupTable => lookup;
        public void ReadFontAssetDefinition() { lookup = m_CharacterTable.GroupBy(c => c.unicode).ToDictionary(g => g.Key, g => g.First()); }
        public bool HasCharacter(char c) => lookup.ContainsKey(c);
        public bool HasCharacter(int c) => lookup.ContainsKey((uint)c);
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
    }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; } = 18;
        public float fontSizeMax { get; set; } = 72;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public Color faceColor { get; set; } = Color.white;
        public Color outlineColor { get; set; } = Color.black;
        public float outlineWidth { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Vector4 margin { get; set; }
        /// <summary>
        /// This estimates the width from the character count alone, while TextMeshPro measures
        /// glyphs and rich text; "Hello" at size 36 gives 5 × 36 × 0.55 = 99.
        /// </summary>
        public float preferredWidth => text.Length * fontSize * .55f;
        /// <summary>
        /// Each newline adds one line of fontSize × 1.25, so two lines at size 36 give 90, with no
        /// wrapping.
        /// </summary>
        public float preferredHeight => fontSize * 1.25f * (1 + text.Count(c => c == '\n'));
        /// <summary>
        /// This is always false in the stub, unlike TextMeshPro, which reports text that does not
        /// fit its rect.
        /// </summary>
        public bool isTextOverflowing => false;
        public int maxVisibleCharacters { get; set; } = 99999;
        public void SetText(string t) => text = t;
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActive, bool forceTextReparsing) { }
        /// <summary>
        /// The width is the same estimate capped at the given width, and the height is always one
        /// line, with no wrapping to the width.
        /// </summary>
        public Vector2 GetPreferredValues(string t, float width, float height) => new Vector2(Math.Min(width, t.Length * fontSize * .55f), fontSize * 1.25f);
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }
        string t = "";
        public SubmitEvent onValueChanged { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        /// <summary>
        /// This setter ignores characterLimit, which Unity uses to truncate the text.
        /// </summary>
        public string text { get => t; set { t = value ?? ""; onValueChanged.Invoke(t); } }
        public void SetTextWithoutNotify(string value) { t = value ?? ""; }
        public TMP_Text textComponent { get; set; }
        public int characterLimit { get; set; }
    }
}
