/*
 * A window that shows one image file with zoom controls. The constructor loads the bitmap at once,
 * but sizing waits for Loaded, because fit-to-window needs real control sizes. Zoom is one factor
 * kept in a fixed range, applied by giving the Image control an explicit size. If the file is
 * missing or fails to load, a message is shown and the window closes right after it is loaded.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SyviVia.App.Views
{
    public partial class ImagePreviewWindow : Window
    {
        private BitmapImage? _bitmap;
        /// <summary>
        /// Scale factor: at 1.0 the image is as many WPF units wide as it has pixels.
        /// </summary>
        private double _zoomLevel = 1.0;
        /// <summary>
        /// Zoom buttons change the factor by this step, kept within MinZoom to MaxZoom.
        /// </summary>
        private const double ZoomStep = 0.25;
        private const double MinZoom = 0.1;
        private const double MaxZoom = 5.0;

        public ImagePreviewWindow(string imagePath, string title)
        {
            InitializeComponent();
            
            TitleText.Text = title;
            LoadImage(imagePath);
        }

        private void LoadImage(string imagePath)
        {
            try
            {
                // Missing files are reported before any bitmap is made, and the window closes as
                // soon as the caller shows it; closing here in the constructor would make that
                // Show or ShowDialog throw.
                if (!File.Exists(imagePath))
                {
                    MessageBox.Show("Filen finnes ikke.", "Feil", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Close is deferred to Loaded, so the window closes as soon as it appears.
                    Loaded += (s, e) => Close();
                    return;
                }

                _bitmap = new BitmapImage();
                _bitmap.BeginInit();
                // OnLoad decodes the whole image at EndInit into memory, so the file is not kept
                // open afterwards.
                _bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Uri needs an absolute path; a relative one throws and ends in the catch below.
                _bitmap.UriSource = new Uri(imagePath);
                _bitmap.EndInit();

                PreviewImage.Source = _bitmap;
                SizeText.Text = $"{_bitmap.PixelWidth} × {_bitmap.PixelHeight} px";

                // Fit to window
                if (IsLoaded)
                    FitToWindow();
                else
                    Loaded += (s, e) => FitToWindow();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Kunne ikke laste bilde: {ex.Message}", "Feil", MessageBoxButton.OK, MessageBoxImage.Error);
                // Any load error closes the window the same way as a missing file, after the
                // message.
                Loaded += (s, e) => Close();
            }
        }

        private void UpdateZoom()
        {
            if (_bitmap == null) return;

            // Width and height use the same factor, so the aspect ratio is kept.
            PreviewImage.Width = _bitmap.PixelWidth * _zoomLevel;
            PreviewImage.Height = _bitmap.PixelHeight * _zoomLevel;
            ZoomText.Text = $"Zoom: {_zoomLevel:P0}";
        }

        private void FitToWindow()
        {
            if (_bitmap == null) return;

            // 20 units are kept free for scroll bars and margins. Before layout the ScrollViewer
            // can report 0, so the window size minus its chrome is used instead.
            var viewportWidth = ImageScrollViewer.ActualWidth - 20;
            var viewportHeight = ImageScrollViewer.ActualHeight - 20;

            if (viewportWidth <= 0 || viewportHeight <= 0)
            {
                viewportWidth = ActualWidth - 40;
                viewportHeight = ActualHeight - 120;
            }

            // For a 780×580 viewport and a 1560×870 image, scaleX is 0.5 and scaleY is about
            // 0.667, so 0.5 is used and the whole image fits.
            var scaleX = viewportWidth / _bitmap.PixelWidth;
            var scaleY = viewportHeight / _bitmap.PixelHeight;

            _zoomLevel = Math.Min(scaleX, scaleY);
            // A 100×100 image in that viewport would give 5.8, clamped to 5.0.
            _zoomLevel = Math.Max(MinZoom, Math.Min(MaxZoom, _zoomLevel));

            UpdateZoom();
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // For example, 0.5 becomes 0.75, and 4.9 stops at 5.0.
            _zoomLevel = Math.Min(_zoomLevel + ZoomStep, MaxZoom);
            UpdateZoom();
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // From 0.2, stepping down gives −0.05, clamped to 0.1.
            _zoomLevel = Math.Max(_zoomLevel - ZoomStep, MinZoom);
            UpdateZoom();
        }

        private void ResetZoom_Click(object sender, RoutedEventArgs e)
        {
            // 1.0 shows the image at its pixel size; UpdateZoom does nothing if no bitmap loaded.
            _zoomLevel = 1.0;
            UpdateZoom();
        }

        private void FitToWindow_Click(object sender, RoutedEventArgs e)
        {
            FitToWindow();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
