// The player's side of the host: typed commands stand for the mouse, keyboard and button presses,
// and each prints what it changed in the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using HighlightPlus;
using Michsky.UI.ModernUIPack;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Example
{
    /// <summary>
    /// Host keeps a single field, the writer; every command reads and changes the scene through the
    /// static Engine and the scene's objects. Commands therefore run strictly one after another,
    /// each seeing the state the previous one left.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// All output goes to this writer: error messages, `show` listings, returned values,
        /// printer calls and the before/after diff. Program passes Console.Out.
        /// </summary>
        private readonly TextWriter _out;

        public Host(TextWriter output)
        {
            _out = output;
        }

        /// <summary>
        /// Runs one command line and reports its effect as a diff. The scene is snapshotted before
        /// and after, then each path whose description is new or changed is printed, and then each
        /// path that disappeared.
        /// </summary>
        public void Execute(string line)
        {
            var words = Split(line);
            if (words.Count == 0 || words[0].StartsWith("#"))
            {
                return;
            }
            // Taken before the switch, so a command that throws partway still reports whatever it
            // had already changed.
            var before = Snapshot();
            try
            {
                switch (words[0])
                {
                    case "type":
                        // When Find returns null it has already printed "no object", so nothing
                        // more is done here. The field is activated before its text is set.
                        if (Find(words[1]) is GameObject target)
                        {
                            var field = target.GetComponent<TMP_InputField>();
                            field.ActivateInputField();
                            // Words after the target are rejoined with single spaces. Split
                            // already collapses unquoted runs of spaces, so `type Username a   b`
                            // types "a b", while `type Username "a   b"` keeps all three spaces.
                            field.text = string.Join(" ", words.Skip(2));
                        }
                        break;
                    case "click":
                        Click(words[1]);
                        break;
                    case "call":
                        Call(words[1], words.Skip(2).ToArray());
                        break;
                    case "mouse":
                        // The optional fourth word picks one button flag: "down", "hold" or "up".
                        // Any other word, or none, moves the pointer with all three flags false;
                        // `mouse 10 20 down` presses at (10, 20, 0).
                        string button = words.Count > 3 ? words[3] : "";
                        Engine.SetInput(new Vector3(Number(words[1]), Number(words[2]), 0), button == "down", button == "hold", button == "up");
                        Engine.RunFrame();
                        break;
                    case "key":
                        // Keeps the current mouse position with no button flags. Enum.Parse needs
                        // the exact KeyCode name, such as "Escape", and an unknown name throws
                        // into the catch below.
                        Engine.SetInput(Input.mousePosition, false, false, false, Enum.Parse<KeyCode>(words[1]));
                        Engine.RunFrame();
                        break;
                    case "wait":
                        // The parsed number goes straight to Engine.Run: `wait 2.5` passes 2.5f.
                        Engine.Run(Number(words[1]));
                        break;
                    case "show":
                        // Returns before the diff, because listing the tree changes nothing.
                        Show(words.Count > 1 ? Find(words[1]) : null);
                        return;
                    default:
                        // Unknown commands also return before the diff.
                        _out.WriteLine($"unknown command '{words[0]}'");
                        return;
                }
            }
            catch (Exception e)
            {
                // MethodInfo.Invoke wraps whatever the called method throws in a
                // TargetInvocationException, so the inner message is the useful one. A missing
                // argument word also lands here, as an index error. After the catch, the diff
                // still runs.
                _out.WriteLine($"'{line}': {(e.InnerException ?? e).Message}");
            }
            var after = Snapshot();
            // A path is printed when it is new, or when its description text differs from the one
            // taken before.
            foreach (var entry in after.Where(e => !before.TryGetValue(e.Key, out var old) || old != e.Value))
            {
                // Describe output starts with a space, so lines read "  path: at (…)". An object
                // with nothing to describe prints just "  path:".
                _out.WriteLine($"  {entry.Key}:{entry.Value}");
            }
            // A path vanishes when its object is destroyed, hidden or renamed. A rename shows up
            // as the new path plus "gone" for the old one.
            foreach (var gone in before.Keys.Where(k => !after.ContainsKey(k)))
            {
                _out.WriteLine($"  {gone}: gone");
            }
        }

        /// <summary>
        /// The invariant culture makes '.' the decimal point on every locale. Bad text throws, and
        /// Execute's catch reports it.
        /// </summary>
        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits on spaces, with double quotes toggling a quoted span. `call "Editing.Save"` gives
        /// ["call", "Editing.Save"]; ab"c d"e gives the single word "abc de"; tabs do not separate
        /// words.
        /// </summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line.Trim())
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (c == ' ' && !quoted)
                {
                    // Runs of spaces add no empty words. A bare "" does add an empty word, because
                    // the quote character set `any`.
                    if (any)
                    {
                        words.Add(word.ToString());
                    }
                    word.Clear();
                    any = false;
                }
                else
                {
                    word.Append(c);
                    any = true;
                }
            }
            if (any)
            {
                words.Add(word.ToString());
            }
            return words;
        }

        /// <summary>An object by name (active ones first), then child names or indexes after each '/'.</summary>
        public GameObject Find(string path)
        {
            // The first segment is matched against every object under every root, inactive ones
            // included, because GetComponentsInChildren is called with true.
            var parts = path.Split('/');
            var all = Engine.RootObjects.SelectMany(r => r.GetComponentsInChildren<Transform>(true)).Select(t => t.gameObject).ToList();
            // Visible matches are tried first, so an inactive template, or an object waiting to be
            // destroyed, does not shadow a live object with the same name. Among equal candidates
            // the first in root order, then depth-first order, wins.
            var found = all.FirstOrDefault(o => o.name == parts[0] && Visible(o)) ?? all.FirstOrDefault(o => o.name == parts[0]);
            foreach (var part in parts.Skip(1))
            {
                if (found == null)
                {
                    break;
                }
                var children = found.transform.Cast<Transform>().ToList();
                // A numeric segment indexes direct children in transform order, and falls back to
                // a name match when it is past the end: "Toolbox/Panels/0" is the Base panel.
                found = int.TryParse(part, out var index) && index < children.Count ? children[index].gameObject
                    : children.Select(c => c.gameObject).FirstOrDefault(c => c.name == part);
            }
            // The message is printed once with the whole path, whichever segment failed.
            if (found == null)
            {
                _out.WriteLine($"no object '{path}'");
            }
            return found;
        }

        public void Click(string path)
        {
            // The null-conditional covers both a missing object (Find has already printed its
            // message) and an object without a Button.
            var button = Find(path)?.GetComponent<Button>();
            if (button == null)
            {
                _out.WriteLine($"'{path}' is no button");
                return;
            }
            // Calls the onClick listeners directly rather than simulating a pointer press.
            button.onClick.Invoke();
        }

        /// <summary>[object:]Component.Method args: a public method of the scene's component.</summary>
        public void Call(string target, string[] args)
        {
            // "Global:Global.CycleCameraView" splits into object "Global", type "Global" and
            // method "CycleCameraView". Without a colon, IndexOf returns -1, so member is the
            // whole target and objectName stays null.
            string objectName = target.Contains(':') ? target.Substring(0, target.IndexOf(':')) : null;
            string member = target.Substring(target.IndexOf(':') + 1);
            int dot = member.LastIndexOf('.');
            string typeName = member.Substring(0, dot), methodName = member.Substring(dot + 1);
            // Types are matched by short Name across the game assembly and the engine assembly,
            // and must derive from Component. The first match wins.
            var type = typeof(IxvoVo.Aquarium.Global).Assembly.GetTypes().Concat(typeof(GameObject).Assembly.GetTypes())
                .FirstOrDefault(t => t.Name == typeName && typeof(Component).IsAssignableFrom(t));
            if (type == null)
            {
                _out.WriteLine($"no component '{typeName}'");
                return;
            }
            // With an object name, the component is the first one of that type on that object.
            // Without one, the first instance found under the roots is used, subclasses included;
            // this scan passes no includeInactive flag.
            Component component = objectName != null ? Find(objectName)?.GetComponents(type).FirstOrDefault()
                : Engine.RootObjects.SelectMany(r => r.GetComponentsInChildren<Component>()).FirstOrDefault(c => type.IsInstanceOfType(c));
            // Only public methods are considered. A method matches when its non-delegate parameter
            // count equals the number of arguments, because delegate parameters are filled by
            // Printer instead.
            var method = type.GetMethods().FirstOrDefault(m => m.Name == methodName && m.GetParameters().Count(p => !typeof(Delegate).IsAssignableFrom(p.ParameterType)) == args.Length);
            if (component == null || method == null)
            {
                _out.WriteLine($"no {(component == null ? "component" : "method")} for '{target}' with {args.Length} arguments");
                return;
            }
            int next = 0;
            // `next` advances only for non-delegate parameters. For (string name, Action<bool>
            // done) with one argument, args[0] goes to name and done gets a printing delegate.
            var values = method.GetParameters().Select(p => typeof(Delegate).IsAssignableFrom(p.ParameterType) ? Printer(p.ParameterType, p.Name) : Convert(args[next++], p.ParameterType)).ToArray();
            // A static method is invoked with a null target.
            var result = method.Invoke(method.IsStatic ? null : component, values);
            // A returned IEnumerator is started as a coroutine on the component, so its steps
            // happen in later frames, for example during `wait`.
            if (result is IEnumerator routine)
            {
                ((MonoBehaviour)component).StartCoroutine(routine);
            }
            else if (method.ReturnType != typeof(void))
            {
                // The result is formatted with its ToString, so a null result prints "returned "
                // with nothing after it.
                _out.WriteLine($"  returned {result}");
            }
        }

        /// <summary>
        /// A GameObject parameter takes a Find path, and a Component parameter takes the first
        /// component of that type on the found object. Enums parse by exact name. Anything else
        /// goes through ChangeType with the invariant culture: "3" becomes int 3 and "true" becomes
        /// bool true.
        /// </summary>
        private object Convert(string text, Type type)
        {
            if (type == typeof(GameObject))
            {
                return Find(text);
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                return Find(text)?.GetComponents(type).FirstOrDefault();
            }
            return type.IsEnum ? Enum.Parse(type, text) : System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>A delegate of the parameter's type that prints what it is handed.</summary>
        private Delegate Printer(Type delegateType, string name)
        {
            // Builds one expression parameter per parameter of the delegate type's Invoke
            // signature, keeping the types and names.
            var parameters = delegateType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            // Print is private, so the lookup needs NonPublic | Instance.
            var print = GetType().GetMethod(nameof(Print), BindingFlags.NonPublic | BindingFlags.Instance);
            var body = Expression.Call(Expression.Constant(this), print, Expression.Constant(name),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            // Each argument is converted to object (boxing value types) into an array, and the
            // compiled lambda calls Print on this Host with the parameter's name.
            return Expression.Lambda(delegateType, body, parameters).Compile();
        }

        private void Print(string name, object[] values)
        {
            // A delegate for parameter "done" called with true prints "  done(True)"; null values
            // print as "null".
            _out.WriteLine($"  {name}({string.Join(", ", values.Select(v => v ?? "null"))})");
        }

        public void Show(GameObject root)
        {
            // With no root, every scene root is listed.
            foreach (var go in root != null ? new[] { root } : Engine.RootObjects)
            {
                Show(go, 0);
            }
        }

        /// <summary>Active, not hidden, and not to be destroyed at the end of this frame.</summary>
        private static bool Visible(GameObject go)
        {
            // An object counts as hidden when it, or any of its ancestors, is waiting to be
            // destroyed.
            for (var t = go.transform; t != null; t = t.parent)
            {
                if (Engine.pendingDestroy.Contains(t.gameObject))
                {
                    return false;
                }
            }
            // Show and Snapshot stop recursing at the first object that is not visible, so a
            // hidden object hides its whole subtree.
            return go.activeInHierarchy && go.hideFlags == HideFlags.None;
        }

        private void Show(GameObject go, int depth)
        {
            if (!Visible(go))
            {
                return;
            }
            // Each level of depth indents by two spaces.
            _out.WriteLine(new string(' ', depth * 2) + go.name + ":" + Describe(go));
            foreach (Transform child in go.transform)
            {
                Show(child.gameObject, depth + 1);
            }
        }

        private static Dictionary<string, string> Snapshot()
        {
            var lines = new Dictionary<string, string>();
            foreach (var root in Engine.RootObjects)
            {
                Snapshot(root, "", lines);
            }
            return lines;
        }

        private static void Snapshot(GameObject go, string parent, Dictionary<string, string> lines)
        {
            if (!Visible(go))
            {
                return;
            }
            string path = parent + go.name;
            // Same-named siblings get "#2", "#3" and so on in traversal order. If the first of two
            // "Rock" children goes away, the second takes the bare "Rock" path, so the diff shows
            // a change on "Rock" and "Rock#2: gone".
            for (int i = 2; lines.ContainsKey(path); i++)
            {
                path = parent + go.name + "#" + i;
            }
            // The key is the slash-joined path from the root, such as "Canvas/Toolbar/EditButton".
            lines[path] = Describe(go);
            foreach (Transform child in go.transform)
            {
                Snapshot(child.gameObject, path + "/", lines);
            }
        }

        /// <summary>What the player would see of an object: place, texts, windows, textures, sound.</summary>
        private static string Describe(GameObject go)
        {
            // Builds one line of phrases, each starting with a space. Position and rotation are
            // world values; scale is local.
            var text = new StringBuilder();
            var t = go.transform;
            // Position is shown when the object is moved from its parent's origin, and always for
            // renderers and cameras.
            if (t.localPosition != Vector3.zero || go.GetComponent<Renderer>() != null || go.GetComponent<Camera>() != null)
            {
                text.Append($" at {t.position}");
            }
            // The test is on the quaternion's w component: any rotation past about half a degree
            // drops w below 0.99999 and is shown.
            if (t.localRotation.w < 0.99999f)
            {
                text.Append($" rotation {t.rotation}");
            }
            if (t.localScale != Vector3.one)
            {
                text.Append($" scale {t.localScale}");
            }
            foreach (var component in go.GetComponents<Component>())
            {
                // Each component adds at most one phrase, taken from the first case that matches.
                // A disabled Light still prints its intensity rather than "Light off", because its
                // case comes before the Behaviour case.
                switch (component)
                {
                    // An empty label adds nothing here; if it is also disabled, it falls through
                    // to the Behaviour case.
                    case TMP_Text label when label.text != "":
                        text.Append($" \"{label.text}\"");
                        break;
                    case TMP_InputField field:
                        text.Append($" field \"{field.text}\"{(field.isFocused ? " focused" : "")}");
                        break;
                    // Only translucent Images are reported, so ToolboxItem backgrounds show "alpha
                    // 0.05".
                    case Image image when image.color.a < 1:
                        text.Append($" alpha {image.color.a:F2}");
                        break;
                    case Animator animator when animator.state != null:
                        text.Append($" {animator.state}");
                        break;
                    // Describe runs only on visible objects, so this phrase appears only while the
                    // window object is active.
                    case ModalWindowManager _:
                        text.Append(" window open");
                        break;
                    // sharedMaterial is the first material, so decorations built with Plain and
                    // Caustics describe only Plain.
                    case Renderer renderer when renderer.sharedMaterial != null:
                        var material = renderer.sharedMaterial;
                        if (material.mainTexture != null)
                        {
                            text.Append($" texture {material.mainTexture.width}x{material.mainTexture.height}");
                        }
                        // Alpha is read only when the material has a "_Color" property.
                        if (material.properties.ContainsKey("_Color") && material.color.a < 1)
                        {
                            text.Append($" alpha {material.color.a:F2}");
                        }
                        break;
                    case AudioSource source when source.isPlaying:
                        text.Append($" playing {source.clip.name}");
                        break;
                    case VideoPlayer video when video.isPlaying:
                        text.Append($" video {video.url}");
                        break;
                    case Light light:
                        text.Append($" intensity {light.intensity:F2}");
                        break;
                    case HighlightTrigger trigger when trigger.selected:
                        text.Append(" selected");
                        break;
                    // Catches any other disabled Behaviour, such as the camera controllers that
                    // BuildMain switches off.
                    case Behaviour behaviour when !behaviour.enabled:
                        text.Append($" {behaviour.GetType().Name} off");
                        break;
                }
            }
            return text.ToString();
        }
    }
}
