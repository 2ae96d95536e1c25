/*
 * Window shell with a draggable header row and minimize and close buttons; page content fills the
 * second grid row.
 */
using System.Windows;
using System.Windows.Input;

namespace MiriDor.windows;

public partial class TemplateWindow : Window
{
    public TemplateWindow()
    {
        this.InitializeComponent();
    }

    private void panel_header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Checked again because DragMove throws unless the left button is still down.
        if (Mouse.LeftButton == MouseButtonState.Pressed)
        {
            this.DragMove();
        }
    }

    private void btn_window_min_Click(object sender, RoutedEventArgs e)
    {
        this.WindowState = WindowState.Minimized;
    }

    private void btn_window_close_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
