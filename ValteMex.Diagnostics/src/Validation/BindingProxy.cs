/*
 * A Freezable holding one object in its Data dependency property, so a resource can expose a bound
 * value to elements outside the visual tree.
 */
using System.Windows;

namespace ValteMex.Diagnostics.Validation
{
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// Freezable needs this override to create new instances when it is cloned or frozen.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }
        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new PropertyMetadata(null));
    }
}
