// A plain stand-in for macOS's AppKit, which no registry serves and which needs macOS. NSApplication.Main
// does the host's part as macOS does: it reads Info.plist beside the program, loads the storyboard that it
// names, creates the [Register] classes and views there, sets their outlets and actions, calls ViewDidLoad,
// then DidFinishLaunching, and runs. Its screen is the console: each change that the app makes to a view
// prints one line that names the outlet. Its input is lines: a button's storyboard title clicks it, a URL
// whose scheme Info.plist registers arrives as the GetURL Apple event, and end of input closes the window.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public class NSApplication : NSObject
    {
        public static NSApplication SharedApplication { get; } = new NSApplication();
        public NSApplicationDelegate Delegate { get; set; }

        /// <summary>
        /// Does nothing in this stub, unlike Xamarin.Mac, where Init sets up the Objective-C
        /// runtime and must come before other AppKit use.
        /// </summary>
        public static void Init() { }

        /// <summary>
        /// Unlike Xamarin.Mac, where Main runs the event loop and does not return, this one returns
        /// after WillTerminate once the delegate agrees to quit.
        /// </summary>
        public static void Main(string[] args)
        {
            var app = SharedApplication;
            var plist = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Info.plist"));
            string storyboardName = ((XElement)plist.Descendants("key").First(k => k.Value == "NSMainStoryboardFile").NextNode).Value;
            var schemes = plist.Descendants("key").Where(k => k.Value == "CFBundleURLSchemes")
                .SelectMany(k => ((XElement)k.NextNode).Elements()).Select(s => s.Value.ToLowerInvariant()).ToList();
            var storyboard = XDocument.Load(Path.Combine(AppContext.BaseDirectory, storyboardName + ".storyboard"));
            var registered = Assembly.GetEntryAssembly().GetTypes().Where(t => t.GetCustomAttribute<RegisterAttribute>() != null)
                .ToDictionary(t => t.GetCustomAttribute<RegisterAttribute>().Name);

            // Each storyboard object of a registered class or of a view class here is created.
            var objects = new Dictionary<string, NSObject>();
            foreach (var element in storyboard.Descendants().Where(e => e.Attribute("id") != null))
            {
                string name = element.Name.LocalName;
                if (!registered.TryGetValue((string)element.Attribute("customClass") ?? "", out Type type))
                {
                    type = typeof(NSView).Assembly.GetType("AppKit.NS" + char.ToUpperInvariant(name[0]) + name.Substring(1));
                }
                if (name == "application")
                {
                    objects[(string)element.Attribute("id")] = app;
                }
                else if (type != null && typeof(NSObject).IsAssignableFrom(type))
                {
                    var constructor = type.GetConstructor(Type.EmptyTypes);
                    var created = (NSObject)(constructor != null ? constructor.Invoke(null) : Activator.CreateInstance(type, IntPtr.Zero));
                    (created as NSView)?.Load(element);
                    objects[(string)element.Attribute("id")] = created;
                }
            }
            foreach (var outlet in storyboard.Descendants("outlet"))
            {
                if (objects.TryGetValue((string)outlet.Parent.Parent.Attribute("id"), out var source) &&
                    objects.TryGetValue((string)outlet.Attribute("destination"), out var destination))
                {
                    string property = (string)outlet.Attribute("property");
                    source.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase)
                        ?.SetValue(source, destination);
                    if (destination is NSView view)
                    {
                        view.Name = property;
                    }
                }
            }
            foreach (var action in storyboard.Descendants("action"))
            {
                if (objects.TryGetValue((string)action.Parent.Parent.Attribute("id"), out var source) && source is NSButton button)
                {
                    button.Target = objects[(string)action.Attribute("target")];
                    button.Action = (string)action.Attribute("selector");
                }
            }

            foreach (var controller in objects.Values.OfType<NSViewController>())
            {
                controller.ViewDidLoad();
            }
            app.Delegate?.DidFinishLaunching(new NSNotification());

            string line;
            while ((line = Console.ReadLine()?.Trim()) != null)
            {
                var clicked = objects.Values.OfType<NSButton>().FirstOrDefault(b => b.StoryboardTitle == line);
                if (clicked != null)
                {
                    if (clicked.Enabled && clicked.Target != null)
                    {
                        clicked.Target.Send(clicked.Action, clicked);
                    }
                }
                else if (Uri.TryCreate(line, UriKind.Absolute, out Uri url) && schemes.Contains(url.Scheme))
                {
                    NSAppleEventManager.SharedAppleEventManager.Dispatch(AEEventClass.Internet, AEEventID.GetUrl,
                        new NSAppleEventDescriptor(null, new NSAppleEventDescriptor(line)));
                }
            }

            // End of input closes the window.
            if (app.Delegate == null || !app.Delegate.ApplicationShouldTerminateAfterLastWindowClosed(app))
            {
                Thread.Sleep(Timeout.Infinite);
            }
            app.Delegate.WillTerminate(new NSNotification());
        }
    }

    public class NSApplicationDelegate : NSObject
    {
        public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender) => false;
        public virtual void DidFinishLaunching(NSNotification notification) { }
        public virtual void WillTerminate(NSNotification notification) { }
    }

    public class NSViewController : NSObject
    {
        public NSViewController(IntPtr handle) : base(handle) { }
        public virtual void ViewDidLoad() { }
        public virtual NSObject RepresentedObject { get; set; }
    }

    public class NSView : NSObject
    {
        // The outlet's name; a view shows its changes once the storyboard has named it.
        internal string Name;

        /// <summary>
        /// Only a height is kept here, taken from the storyboard rect, unlike AppKit, whose bounds
        /// hold an origin and a full size.
        /// </summary>
        public CGRect Bounds { get; private set; }

        internal virtual void Load(XElement element)
        {
            Bounds = new CGRect((double?)element.Elements("rect").FirstOrDefault()?.Attribute("height") ?? 0);
        }

        internal void Show(string value)
        {
            if (Name != null)
            {
                Console.WriteLine(Name + ": " + value);
            }
        }

        internal static XAttribute CellAttribute(XElement element, string name) =>
            element.Elements().FirstOrDefault(e => (string)e.Attribute("key") == "cell")?.Attribute(name);
    }

    public class NSTextField : NSView
    {
        string stringValue;

        public string StringValue { get => stringValue; set { stringValue = value; Show(value); } }

        internal override void Load(XElement element)
        {
            base.Load(element);
            stringValue = (string)CellAttribute(element, "title") ?? "";
        }
    }

    public class NSButton : NSView
    {
        string title;
        bool enabled;
        internal string StoryboardTitle;
        internal NSObject Target;
        internal string Action;

        public string Title { get => title; set { title = value; Show(value); } }
        public bool Enabled { get => enabled; set { enabled = value; Show(value ? "enabled" : "disabled"); } }

        internal override void Load(XElement element)
        {
            base.Load(element);
            title = StoryboardTitle = (string)CellAttribute(element, "title") ?? "";
            enabled = (string)CellAttribute(element, "enabled") != "NO";
        }
    }

    public class NSProgressIndicator : NSView
    {
        double doubleValue;

        public double DoubleValue { get => doubleValue; set { doubleValue = value; Show(value.ToString()); } }
    }

    public class NSTextView : NSView
    {
        public NSTextView() { TextStorage = new NSTextStorage(this); }
        public NSTextStorage TextStorage { get; }
        public string Value => TextStorage.Text;
    }

    public class NSTextStorage : NSObject
    {
        readonly NSView view;
        internal string Text = "";

        internal NSTextStorage(NSView view) { this.view = view; }

        public void SetString(NSAttributedString value)
        {
            Text = value.Value;
            view.Show(value.Value);
        }

        public void Append(NSAttributedString value)
        {
            Text += value.Value;
            view.Show(value.Value.TrimStart('\r', '\n'));
        }
    }

    public class NSScrollView : NSView
    {
        public NSClipView ContentView { get; } = new NSClipView();
    }

    public class NSClipView : NSView
    {
        // Scrolling shows nothing on the console.
        public void ScrollToPoint(CGPoint newOrigin) { }
    }

    public class NSOpenPanel : NSObject
    {
        public static NSOpenPanel OpenPanel => new NSOpenPanel();
        public bool CanChooseDirectories { get; set; }
        public bool CanChooseFiles { get; set; }
        public bool CanCreateDirectories { get; set; }
        public NSUrl[] Urls { get; private set; } = new NSUrl[0];

        // Modal: the next input line is the chosen folder, and an empty line is Cancel.
        public nint RunModal()
        {
            Console.WriteLine("NSOpenPanel: type a folder (an empty line cancels)");
            string path = Console.ReadLine();
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return 0;
            }
            Urls = new[] { new NSUrl(Path.GetFullPath(path)) };
            return 1;
        }
    }
}
