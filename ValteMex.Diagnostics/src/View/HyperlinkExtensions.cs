/*
 * Defines an attached Navigable property for WPF Hyperlinks. Setting it to true hooks the link's
 * RequestNavigate event, so a click opens the link's absolute URI through Process.Start, but only
 * if the URI is a well-formed http or https address. Setting it back to false unhooks the same
 * static handler.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace ValteMex.Diagnostics.View
{
    public static class HyperlinkExtensions
    {
        public static readonly DependencyProperty NavigableProperty = DependencyProperty.RegisterAttached("Navigable",
            typeof(bool), typeof(HyperlinkExtensions),
            new UIPropertyMetadata(false, OnNavigableChanged));

        public static bool GetNavigable(DependencyObject obj)
        {
            return (bool)obj.GetValue(NavigableProperty);
        }

        public static void SetNavigable(DependencyObject obj, bool value)
        {
            // The change callback casts its sender to Hyperlink, so any other target is refused
            // here before the value is stored.
            if (!(obj is Hyperlink)) throw new InvalidOperationException();
            obj.SetValue(NavigableProperty, value);
        }

        static void OnNavigableChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender == null) throw new InvalidOperationException();
            var hyperlink = (Hyperlink)sender;
            // The callback runs only when the value actually changes, so one static handler is
            // added or removed at a time and is never attached twice.
            if ((bool)args.NewValue) hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
            else hyperlink.RequestNavigate -= Hyperlink_RequestNavigate;
        }

        static void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The event is marked handled only when the URI was opened, so rejected schemes are
            // left for other handlers.
            e.Handled = OpenWebUri(e.Uri.AbsoluteUri);
        }

        private static bool IsValidWebUri(string uri)
        {
            if (!Uri.IsWellFormedUriString(uri, UriKind.Absolute)) return false;
            Uri parsedUri;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out parsedUri)) return false;
            return (parsedUri.Scheme == Uri.UriSchemeHttp) || (parsedUri.Scheme == Uri.UriSchemeHttps);
        }

        public static bool OpenWebUri(string uri)
        {
            if (uri == null) throw new ArgumentNullException("uri");
            if (!IsValidWebUri(uri)) return false;
            System.Diagnostics.Process.Start(uri);
            return true;
        }
    }
}
