// A plain stand-in for macOS's Foundation, ObjCRuntime and CoreGraphics, which no registry serves and
// which need macOS: only the members that the app calls, doing the host's part as macOS does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string selector) { Selector = selector; }
        public string Selector { get; }
    }

    public class ActionAttribute : ExportAttribute
    {
        public ActionAttribute(string selector) : base(selector) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutletAttribute : Attribute { }

    public class NSObject : IDisposable
    {
        public NSObject() { }
        public NSObject(IntPtr handle) { }
        public void Dispose() { }

        // Sends a message as the Objective-C runtime does: to the method whose [Export] names the selector.
        internal void Send(string selector, params object[] arguments)
        {
            GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == selector).Invoke(this, arguments);
        }
    }

    public class NSNotification : NSObject { }

    public class NSUrl : NSObject
    {
        public NSUrl(string path) { Path = path; }
        public string Path { get; }
    }

    public class NSAttributedString : NSObject
    {
        public NSAttributedString(string value) { Value = value; }
        public string Value { get; }
    }

    // Both are the four-character code 'GURL', as in macOS.
    public enum AEEventClass : uint { Internet = 0x4755524c }
    public enum AEEventID : uint { GetUrl = 0x4755524c }

    public class NSAppleEventDescriptor : NSObject
    {
        readonly NSAppleEventDescriptor[] items;

        internal NSAppleEventDescriptor(string value, params NSAppleEventDescriptor[] items)
        {
            StringValue = value;
            this.items = items;
        }

        public string StringValue { get; }
        public nint NumberOfItems => items.Length;

        // Items count from 1, as Apple event descriptors do.
        public NSAppleEventDescriptor DescriptorAtIndex(nint index) => index >= 1 && index <= items.Length ? items[index - 1] : null;
    }

    public class NSAppleEventManager : NSObject
    {
        readonly Dictionary<(AEEventClass, AEEventID), (NSObject, ObjCRuntime.Selector)> handlers = new Dictionary<(AEEventClass, AEEventID), (NSObject, ObjCRuntime.Selector)>();

        public static NSAppleEventManager SharedAppleEventManager { get; } = new NSAppleEventManager();

        public void SetEventHandler(NSObject handler, ObjCRuntime.Selector handleEventSelector, AEEventClass eventClass, AEEventID eventID)
        {
            handlers[(eventClass, eventID)] = (handler, handleEventSelector);
        }

        // Hands an event to the handler registered for its class and ID, with an empty reply event.
        internal void Dispatch(AEEventClass eventClass, AEEventID eventID, NSAppleEventDescriptor evt)
        {
            if (handlers.TryGetValue((eventClass, eventID), out var handler))
            {
                handler.Item1.Send(handler.Item2.Name, evt, new NSAppleEventDescriptor(null));
            }
        }
    }
}

namespace ObjCRuntime
{
    public class Selector
    {
        public Selector(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace CoreGraphics
{
    public struct CGPoint
    {
        public CGPoint(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct CGRect
    {
        public CGRect(double height) { Height = height; }
        public double Height { get; }
    }
}
