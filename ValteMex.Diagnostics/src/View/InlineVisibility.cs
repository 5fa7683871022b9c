/*
 * Defines an attached Visible property that hides a text Inline by shrinking its font to 0.004
 * instead of removing it. The size from before hiding is kept in Tag and put back when the Inline
 * is made visible again.
 */
using System;
using System.Windows;
using System.Windows.Documents;

namespace ValteMex.Diagnostics.View
{
    public static class InlineVisibility
    {
        public static readonly DependencyProperty VisibleProperty = DependencyProperty.RegisterAttached("Visible",
            typeof (bool), typeof (InlineVisibility), new FrameworkPropertyMetadata(true, OnVisibilityChanged));

        public static bool GetVisible(Inline d)
        {
            return (bool) d.GetValue(VisibleProperty);
        }

        public static void SetVisible(Inline d, bool value)
        {
            d.SetValue(VisibleProperty, value);
        }

        private static void OnVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var inline = d as Inline;
            if (inline != null)
            {
                if (true.Equals(e.NewValue))
                {
                    // Tag is null if the Inline was never hidden, and then there is no size to
                    // restore.
                    if (inline.Tag != null)
                    {
                        inline.FontSize = (double) inline.Tag;
                    }
                }
                else
                {
                    // The Inline's Tag is used to hold the font size that will be restored.
                    inline.Tag = inline.FontSize;
                    inline.FontSize = 0.004;
                }
            }
        }
    }
}
