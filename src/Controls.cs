/*
 * The project's own control classes used from XAML and code. Each one subclasses the WPF control of
 * the same name and keeps its look and behaviour, except IconLabel, which adds an Icon shown before
 * its content by the default template in Themes/Generic.xaml.
 */
using System.Windows;
using System.Windows.Media;

namespace MiriDor
{
    public class Button : System.Windows.Controls.Button
    {
    }

    public class ImageButton : System.Windows.Controls.Button
    {
    }

    public class IconButton : System.Windows.Controls.Button
    {
    }

    public class Label : System.Windows.Controls.Label
    {
    }

    public class CheckBox : System.Windows.Controls.CheckBox
    {
    }

    public class RadioButton : System.Windows.Controls.RadioButton
    {
    }

    public class IconLabel : Label
    {
        public static readonly DependencyProperty IconProperty;

        static IconLabel()
        {
            IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(IconLabel), new PropertyMetadata(null));
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(IconLabel), new FrameworkPropertyMetadata(typeof(IconLabel)));
        }

        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
    }
}
