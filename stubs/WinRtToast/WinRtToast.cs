// Stand-in for the Windows toast API (WinRT Windows.UI.Notifications, Windows.Data.Xml.Dom and
// Windows.Foundation) with only the members Win10Toaster uses. The toast XML is a real XML
// document; showing a toast writes its texts to the standard output, where a run can read them.
using System;
using System.Linq;

namespace Windows.Foundation
{
    delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Data.Xml.Dom
{
    interface IXmlNode
    {
        XmlNamedNodeMap Attributes { get; }
        object NodeValue { get; set; }
        IXmlNode AppendChild(IXmlNode newChild);
    }

    class XmlNode : IXmlNode
    {
        internal readonly System.Xml.XmlNode Node;

        internal XmlNode(System.Xml.XmlNode node)
        {
            Node = node;
        }

        public XmlNamedNodeMap Attributes => new XmlNamedNodeMap(Node.Attributes);

        public object NodeValue
        {
            get { return Node.Value; }
            set { Node.Value = (string)value; }
        }

        public IXmlNode AppendChild(IXmlNode newChild)
        {
            Node.AppendChild(((XmlNode)newChild).Node);
            return newChild;
        }
    }

    class XmlText : XmlNode
    {
        internal XmlText(System.Xml.XmlText text) : base(text) { }
    }

    class XmlNamedNodeMap
    {
        private readonly System.Xml.XmlAttributeCollection attributes;

        internal XmlNamedNodeMap(System.Xml.XmlAttributeCollection attributes)
        {
            this.attributes = attributes;
        }

        /// <summary>
        /// A name with no such attribute gives an XmlNode wrapping null in this stub, unlike WinRT,
        /// where GetNamedItem returns null.
        /// </summary>
        public IXmlNode GetNamedItem(string name) => new XmlNode(attributes[name]);
    }

    class XmlNodeList
    {
        private readonly System.Xml.XmlNodeList nodes;

        internal XmlNodeList(System.Xml.XmlNodeList nodes)
        {
            this.nodes = nodes;
        }

        public uint Length => (uint)nodes.Count;

        public IXmlNode this[int index] => new XmlNode(nodes[index]);
    }

    class XmlDocument
    {
        internal readonly System.Xml.XmlDocument Document = new System.Xml.XmlDocument();

        public XmlNodeList GetElementsByTagName(string tagName) => new XmlNodeList(Document.GetElementsByTagName(tagName));

        public XmlText CreateTextNode(string data) => new XmlText(Document.CreateTextNode(data));
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;
    using Windows.Foundation;

    enum ToastTemplateType
    {
        ToastImageAndText02
    }

    enum ToastDismissalReason
    {
        UserCanceled,
        ApplicationHidden,
        TimedOut
    }

    class ToastDismissedEventArgs
    {
        public ToastDismissalReason Reason { get; internal set; }
    }

    class ToastFailedEventArgs
    {
    }

    static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string applicationId) => new ToastNotifier(applicationId);

        /// <summary>
        /// The template with one image and two text lines (title and body).
        /// </summary>
        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            var content = new XmlDocument();
            content.Document.LoadXml("<toast><visual><binding template=\"" + type
                + "\"><image id=\"1\" src=\"\"/><text id=\"1\"></text><text id=\"2\"></text></binding></visual></toast>");
            return content;
        }
    }

    class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }

        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;

        internal void OnDismissed(ToastDismissalReason reason)
        {
            Dismissed?.Invoke(this, new ToastDismissedEventArgs { Reason = reason });
        }
    }

    class ToastNotifier
    {
        private readonly string applicationId;

        internal ToastNotifier(string applicationId)
        {
            this.applicationId = applicationId;
        }

        /// <summary>
        /// Show never raises Dismissed in this stub, while a real toast raises it with UserCanceled
        /// or TimedOut when the user closes it or it expires. Only Hide reports a dismissal here.
        /// </summary>
        public void Show(ToastNotification notification)
        {
            var texts = notification.Content.Document.GetElementsByTagName("text").Cast<System.Xml.XmlNode>().Select(text => text.InnerText);
            Console.WriteLine("Toast (" + applicationId + "): " + string.Join(" - ", texts));
        }

        /// <summary>
        /// Takes the toast away, which reports it as dismissed by the application.
        /// </summary>
        public void Hide(ToastNotification notification)
        {
            notification.OnDismissed(ToastDismissalReason.ApplicationHidden);
        }
    }
}
