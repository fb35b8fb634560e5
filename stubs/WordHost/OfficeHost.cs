/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * Office's side of a COM add-in session, as Word does it and no more: it creates
 * MelleRix.Addin.Addin, connects it (IDTExtensibility2), hands it a task-pane factory
 * (ICustomTaskPaneConsumer), asks for the ribbon XML (IRibbonExtensibility), loads the ribbon
 * (onLoad with an IRibbonUI), draws it (each control's get* callbacks), and calls a control's
 * callback with the arguments its kind passes: button (control); toggleButton and checkBox
 * (control, pressed); dropDown and gallery (control, selectedId, selectedIndex). Like Office, it
 * re-reads an invalidated control's get* callbacks after the callback that invalidated it. The
 * control given to a callback carries the Id and Tag written in the ribbon XML.
 * No task pane: the add-in's pane hosts WPF, which the stand-in can't show, so CreateCTP refuses.
 * (Under Mono the add-in doesn't get that far: its TaskPaneControl can't be loaded without
 * WindowsFormsIntegration, and the add-in catches and traces that.) AddinTrace shows the add-in's
 * trace output, which is where it reports such errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;

namespace MelleRix.WordHost
{
    /// <summary>A ribbon control as the ribbon XML declares it; the IRibbonControl the callbacks get.</summary>
    public sealed class RibbonControl : IRibbonControl
    {
        internal RibbonControl(XElement element)
        {
            Kind = element.Name.LocalName;
            Id = (string)element.Attribute("id") ?? (string)element.Attribute("idQ") ?? "";
            Tag = (string)element.Attribute("tag") ?? "";
            Label = (string)element.Attribute("label") ?? "";
            Callbacks = element.Attributes()
                .Where(a => a.Name.LocalName.StartsWith("on", StringComparison.Ordinal) || a.Name.LocalName.StartsWith("get", StringComparison.Ordinal))
                .ToDictionary(a => a.Name.LocalName, a => a.Value);
            Items = element.Elements(element.Name.Namespace + "item")
                .Select(i => new KeyValuePair<string, string>((string)i.Attribute("id") ?? "", (string)i.Attribute("label") ?? ""))
                .ToList();
        }

        public string Id { get; }
        public string Tag { get; }
        /// <summary>The element name: button, toggleButton, dropDown, ...</summary>
        public string Kind { get; }
        public string Label { get; }
        /// <summary>Callback attribute (onAction, getPressed, getSelectedItemIndex, ...) to method name.</summary>
        public IReadOnlyDictionary<string, string> Callbacks { get; }
        /// <summary>A dropDown's or gallery's static items: id and label.</summary>
        public IReadOnlyList<KeyValuePair<string, string>> Items { get; }
    }

    /// <summary>The ribbon handle given to onLoad; InvalidateControl marks a control to be re-read.</summary>
    public sealed class RibbonUI : IRibbonUI
    {
        private readonly List<string> _pending = new List<string>();

        /// <summary>Every InvalidateControl call, in order.</summary>
        public List<string> Invalidated { get; } = new List<string>();

        public void InvalidateControl(string ControlID)
        {
            Invalidated.Add(ControlID);
            if (!_pending.Contains(ControlID)) _pending.Add(ControlID);
        }

        internal List<string> TakePending()
        {
            var pending = _pending.ToList();
            _pending.Clear();
            return pending;
        }
    }

    /// <summary>The task-pane factory Office hands over; the stand-in can't host a pane, so it refuses.</summary>
    public sealed class TaskPaneFactory : ICTPFactory
    {
        /// <summary>The ProgIDs asked for.</summary>
        public List<string> Requests { get; } = new List<string>();

        public CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow)
        {
            Requests.Add(CTPAxID);
            throw new NotSupportedException("The stand-in Word has no task panes (" + CTPAxID + " hosts WPF).");
        }
    }

    /// <summary>The add-in's Trace output, each line marked as such, written to a TextWriter.</summary>
    public sealed class AddinTrace : System.Diagnostics.TraceListener
    {
        private readonly TextWriter _writer;
        private bool _lineStart = true;

        public AddinTrace(TextWriter writer) { _writer = writer; }

        public override void Write(string message)
        {
            if (_lineStart) _writer.Write("add-in trace: ");
            _writer.Write(message);
            _lineStart = false;
        }

        public override void WriteLine(string message)
        {
            Write(message);
            _writer.WriteLine();
            _lineStart = true;
        }
    }

    /// <summary>
    /// One add-in session in the stand-in Word: Start does Word's part of loading the add-in,
    /// Invoke calls a ribbon callback by name as a click or choice on its control would, Shutdown
    /// unloads the add-in.
    /// </summary>
    public sealed class AddinSession
    {
        private readonly TextWriter _log;
        private readonly List<RibbonControl> _controls = new List<RibbonControl>();
        private Array _custom = new object[0];

        private AddinSession(WordApplication word, TextWriter log)
        {
            Word = word;
            _log = log;
        }

        public WordApplication Word { get; }
        public MelleRix.Addin.Addin Addin { get; } = new MelleRix.Addin.Addin();
        /// <summary>What GetCustomUI returned.</summary>
        public string RibbonXml { get; private set; }
        public RibbonUI Ribbon { get; } = new RibbonUI();
        public TaskPaneFactory TaskPanes { get; } = new TaskPaneFactory();
        public IReadOnlyList<RibbonControl> Controls => _controls;

        /// <summary>Word loading the add-in at its start, with the documents already open in word.</summary>
        public static AddinSession Start(WordApplication word, TextWriter log)
        {
            var session = new AddinSession(word, log);
            session.Load();
            return session;
        }

        private void Load()
        {
            Addin.SetSuppressDialogs(true);
            Addin.OnConnection(Word, ext_ConnectMode.ext_cm_Startup, null, ref _custom);
            Addin.CTPFactoryAvailable(TaskPanes);
            Addin.OnStartupComplete(ref _custom);
            RibbonXml = Addin.GetCustomUI("Microsoft.Word.Document");
            if (string.IsNullOrEmpty(RibbonXml))
            {
                _log.WriteLine("ribbon: GetCustomUI returned no XML");
                return;
            }
            XDocument ribbon = XDocument.Parse(RibbonXml);
            // The controls: every element with an id, except a dropDown's items.
            _controls.AddRange(ribbon.Descendants()
                .Where(e => e.Attribute("id") != null && e.Name.LocalName != "item")
                .Select(e => new RibbonControl(e)));
            _log.WriteLine("ribbon: " + _controls.Count + " controls");
            string onLoad = (string)ribbon.Root.Attribute("onLoad");
            if (!string.IsNullOrEmpty(onLoad)) Call(onLoad, new object[] { Ribbon });
            // Office draws the ribbon: every control's state is read once.
            foreach (RibbonControl control in _controls) Read(control);
            Ribbon.TakePending();
        }

        /// <summary>
        /// Calls a ribbon callback by name. "NAME" clicks the control whose onAction it is (a
        /// toggle button flips its pressed state); "NAME=VALUE" gives a dropDown's item (id or
        /// index) or a toggle's state (true/false). A get* callback is called and its value
        /// returned. Throws ArgumentException for a name the ribbon doesn't bind.
        /// </summary>
        public object Invoke(string command)
        {
            int eq = command.IndexOf('=');
            string name = eq < 0 ? command : command.Substring(0, eq);
            string value = eq < 0 ? null : command.Substring(eq + 1);

            RibbonControl control = _controls.FirstOrDefault(c => c.Callbacks.TryGetValue("onAction", out string a) && a == name);
            object result;
            if (control != null)
            {
                _log.WriteLine("> " + name + " (" + control.Kind + " " + control.Id + (value != null ? ", " + value : "") + ")");
                result = Call(name, ActionArguments(control, value));
            }
            else
            {
                control = _controls.FirstOrDefault(c => c.Callbacks.Any(kv => kv.Key.StartsWith("get", StringComparison.Ordinal) && kv.Value == name));
                if (control == null) throw new ArgumentException(name + " is not a callback of the add-in's ribbon.");
                result = Call(name, new object[] { control });
                _log.WriteLine("> " + name + " (" + control.Id + ") = " + Show(control, result));
            }
            foreach (string id in Ribbon.TakePending())
            {
                RibbonControl invalid = _controls.FirstOrDefault(c => c.Id == id);
                if (invalid != null) Read(invalid);
            }
            return result;
        }

        /// <summary>Word closing: OnBeginShutdown, then OnDisconnection.</summary>
        public void Shutdown()
        {
            Addin.OnBeginShutdown(ref _custom);
            Addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref _custom);
        }

        private object[] ActionArguments(RibbonControl control, string value)
        {
            switch (control.Kind)
            {
                case "toggleButton":
                case "checkBox":
                    bool pressed;
                    if (value == null)
                    {
                        string get;
                        pressed = !(control.Callbacks.TryGetValue("getPressed", out get) && Call(get, new object[] { control }) is bool now && now);
                    }
                    else if (!bool.TryParse(value, out pressed))
                    {
                        throw new ArgumentException(control.Id + " takes true or false, not " + value + ".");
                    }
                    return new object[] { control, pressed };
                case "dropDown":
                case "gallery":
                    if (value == null) throw new ArgumentException(control.Id + " needs an item: " + control.Callbacks["onAction"] + "=ITEM (" + string.Join(", ", control.Items.Select(i => i.Key)) + ").");
                    int index = control.Items.ToList().FindIndex(i => i.Key == value);
                    if (index < 0 && (!int.TryParse(value, out index) || index < 0 || index >= control.Items.Count))
                        throw new ArgumentException(control.Id + " has no item " + value + " (" + string.Join(", ", control.Items.Select(i => i.Key)) + ").");
                    return new object[] { control, control.Items[index].Key, index };
                default:
                    if (value != null) throw new ArgumentException(control.Id + " is a " + control.Kind + "; its callback takes no value.");
                    return new object[] { control };
            }
        }

        /// <summary>Reads a control's state the way the ribbon does when it draws the control.</summary>
        private void Read(RibbonControl control)
        {
            foreach (KeyValuePair<string, string> callback in control.Callbacks.Where(kv => kv.Key.StartsWith("get", StringComparison.Ordinal)))
            {
                try
                {
                    object value = Call(callback.Value, new object[] { control });
                    _log.WriteLine("ribbon: " + control.Id + " " + callback.Key + " = " + Show(control, value));
                }
                catch (Exception ex)
                {
                    _log.WriteLine("ribbon: " + control.Id + " " + callback.Key + " failed: " + ex.Message);
                }
            }
        }

        private static string Show(RibbonControl control, object value)
        {
            if (value is int index && index >= 0 && index < control.Items.Count)
                return index + " (" + control.Items[index].Value + ")";
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Calls the add-in's public method of that name whose parameters take the arguments, as
        /// Office does through the add-in's IDispatch. An exception the callback throws is
        /// rethrown as it is.
        /// </summary>
        private object Call(string name, object[] args)
        {
            MethodInfo method = typeof(MelleRix.Addin.Addin).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == name && Fits(m.GetParameters(), args));
            if (method == null) throw new MissingMethodException("MelleRix.Addin.Addin has no public " + name + " for these arguments.");
            try
            {
                return method.Invoke(Addin, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private static bool Fits(ParameterInfo[] parameters, object[] args)
        {
            if (parameters.Length != args.Length) return false;
            for (int i = 0; i < args.Length; i++)
                if (args[i] != null && !parameters[i].ParameterType.IsInstanceOfType(args[i])) return false;
            return true;
        }
    }
}
