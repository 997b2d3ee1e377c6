// Stand-in for the Unity engine: the input device and screen of an interactive run. Each stdin line is one command, run between frames.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class ConsoleDevice
    {
        static readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        static double resumeAt;

        /// <summary>Reads commands from <paramref name="input"/> and runs them between frames.</summary>
        public static void Attach(TextReader input)
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) lines.Add(line);
            }) { IsBackground = true };
            reader.Start();
            Engine.BeforeFrame += RunPending;
        }

        static void RunPending()
        {
            // Between frames: the first command waits until the first frame (its Start messages) has run.
            while (Time.frameCount > 0 && Engine.clock.Elapsed.TotalSeconds >= resumeAt && !Engine.QuitRequested && lines.TryTake(out var line))
            {
                try { Execute(line.Trim()); }
                catch (Exception e) { Console.WriteLine("! " + (e.InnerException ?? e).Message); }
            }
        }

        /// <summary>Runs one command: type, click, slide, toggle, choose, key, hold, release, axis, call, show, wait, quit.</summary>
        public static void Execute(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return;
            var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string command = parts[0], target = parts.Length > 1 ? parts[1] : null, rest = parts.Length > 2 ? parts[2] : "";
            switch (command)
            {
                case "type": Component<TMP_InputField>(target).text = rest; break;
                case "click":
                    var button = Component<Button>(target);
                    if (button.interactable) button.onClick.Invoke(); else Console.WriteLine($"! {target} is not interactable");
                    break;
                case "slide": Component<Slider>(target).value = Number(rest); break;
                case "toggle": Component<Toggle>(target).isOn = rest == "on"; break;
                case "choose": Component<TMP_Dropdown>(target).value = (int)Number(rest); break;
                case "key": Input.Tap(Key(target)); break;
                case "hold": Input.Press(Key(target)); break;
                case "release": Input.Release(Key(target)); break;
                case "axis": // the axis name may hold a space ("Mouse Y"): the value is the last word
                    int cut = line.LastIndexOf(' ');
                    Input.SetAxis(line.Substring(5, cut - 5).Trim(), Number(line.Substring(cut + 1)));
                    break;
                case "call": Call(target, rest); break;
                case "show": Show(); break;
                case "wait": resumeAt = Engine.clock.Elapsed.TotalSeconds + Number(target); break;
                case "quit": Application.Quit(); break;
                default: Console.WriteLine("! unknown command: " + command); break;
            }
        }

        static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        static GameObject Find(string name)
            => Engine.Objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy) ?? throw new ArgumentException($"no active object '{name}'");

        static T Component<T>(string name) => Find(name).GetComponent<T>() ?? throw new ArgumentException($"'{name}' has no {typeof(T).Name}");

        /// <summary>A public method, field or property of a component, as a UnityEvent wired in a scene would call it.</summary>
        static void Call(string objectName, string rest)
        {
            var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var names = parts[0].Split('.');
            var component = Find(objectName).GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == names[0])
                ?? throw new ArgumentException($"'{objectName}' has no {names[0]}");
            string[] args = parts.Length > 1 ? parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries) : new string[0];
            var type = component.GetType();
            // A UnityEvent wired in a Unity scene can only call a method that takes no argument or
            // one argument. This lookup instead picks a public method with any number of
            // arguments, and it can also pick a static method. It first tries a method whose
            // parameter count equals the argument count, then one whose optional parameters can
            // fill the remaining places.
            var method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).FirstOrDefault(m => m.Name == names[1] && m.GetParameters().Length == args.Length)
                ?? type.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name == names[1]
                    && m.GetParameters().Count(p => !p.HasDefaultValue) <= args.Length && m.GetParameters().Length >= args.Length);
            object result;
            if (method != null)
            {
                var ps = method.GetParameters();
                var values = ps.Select((p, i) => i < args.Length ? Convert(args[i], p.ParameterType) : p.DefaultValue).ToArray();
                result = method.Invoke(component, values);
                if (method.ReturnType == typeof(void)) return;
            }
            else if (type.GetField(names[1]) is FieldInfo f)
            {
                if (args.Length > 0) { f.SetValue(component, Convert(string.Join(" ", args), f.FieldType)); return; }
                result = f.GetValue(component);
            }
            else if (type.GetProperty(names[1]) is PropertyInfo p)
            {
                if (args.Length > 0) { p.SetValue(component, Convert(string.Join(" ", args), p.PropertyType)); return; }
                result = p.GetValue(component);
            }
            else throw new ArgumentException($"{names[0]} has no public member {names[1]}");
            Console.WriteLine(JsonConvert.SerializeObject(result, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, MaxDepth = 4 }));
        }

        static object Convert(string value, Type type)
        {
            if (type == typeof(string)) return value;
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(Vector3))
            {
                var v = value.Split(',').Select(Number).ToArray();
                return new Vector3(v[0], v[1], v[2]);
            }
            return System.Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }

        /// <summary>Each active object with a text, input, slider, toggle or dropdown: name: value.</summary>
        public static void Show()
        {
            foreach (var go in Engine.Objects.ToArray().Where(g => g.activeInHierarchy))
            {
                string value =
                    go.GetComponent<TMP_InputField>() is TMP_InputField input ? $"[{input.text}]" :
                    go.GetComponent<Slider>() is Slider slider ? slider.value.ToString("0.##", CultureInfo.InvariantCulture) :
                    go.GetComponent<Toggle>() is Toggle toggle ? (toggle.isOn ? "on" : "off") :
                    go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dd ? $"{dd.value} ({(dd.options.Count > dd.value ? dd.options[dd.value].text : "")})" :
                    go.GetComponent<TMP_Text>() is TMP_Text tmp ? tmp.text :
                    go.GetComponent<Text>() is Text text ? text.text :
                    go.GetComponent<TextMesh>() is TextMesh mesh ? mesh.text : null;
                if (value != null) Console.WriteLine($"{go.name}: {value}");
            }
        }
    }
}
