using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace IXRAREL.Board.Desktop;

public partial class AvatarCropWindow : Window
{
    private readonly BitmapSource _cropped;

    /// <summary>
    /// The cropped PNG in the temporary folder, set only when the user accepts; the caller uploads
    /// and then deletes it.
    /// </summary>
    public string? OutputPath { get; private set; }

    public AvatarCropWindow(string sourcePath)
    {
        InitializeComponent();
        // OnLoad reads the whole file now, so the source picture is not kept locked.
        var source = new BitmapImage();
        source.BeginInit();
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.UriSource = new Uri(Path.GetFullPath(sourcePath));
        source.EndInit();

        var side = Math.Min(source.PixelWidth, source.PixelHeight);
        _cropped = new CroppedBitmap(source, new Int32Rect((source.PixelWidth - side) / 2, (source.PixelHeight - side) / 2, side, side));
        PreviewImage.Source = _cropped;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = Path.Combine(Path.GetTempPath(), $"ixrarel-avatar-{Guid.NewGuid():N}.png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(_cropped));
            using (var output = File.Create(path)) encoder.Save(output);
            OutputPath = path;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }
}
