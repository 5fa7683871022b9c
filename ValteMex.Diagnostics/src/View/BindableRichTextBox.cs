/*
 * Adds a bindable Document dependency property to RichTextBox, whose own Document is a plain
 * property, and copies each new FlowDocument into it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ValteMex.Diagnostics.View
{
    public class BindableRichTextBox : RichTextBox
    {
        public static readonly DependencyProperty DocumentProperty = DependencyProperty.Register("Document",
            typeof(FlowDocument), typeof(BindableRichTextBox), new FrameworkPropertyMetadata(null,
                OnDocumentChanged));

        public FlowDocument Document
        {
            get { return (FlowDocument)GetValue(DocumentProperty); }
            set { SetValue(DocumentProperty, value); }
        }

        /// <summary>
        /// Null or non-FlowDocument values are ignored, so clearing the bound value leaves the
        /// previous document displayed.
        /// </summary>
        public static void OnDocumentChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var richTextBox = obj as RichTextBox;
            var flowDocument = args.NewValue as FlowDocument;
            if (richTextBox != null && flowDocument != null)
            {
                richTextBox.Document = flowDocument;
            }
        }
    }
}
