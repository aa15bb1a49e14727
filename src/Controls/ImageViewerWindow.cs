using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolvaLio.Controls;

/// <summary>Shows one image (a page capture) at its own size, scrollable.</summary>
public sealed class ImageViewerWindow : Window
{
    public ImageViewerWindow(ImageSource image, string title)
    {
        Title = title;
        Width = 900;
        Height = 700;
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Image { Source = image, Stretch = Stretch.None }
        };
    }
}
