/*
 * Drives an about-project page with three parts: a chapter list whose article scroll returns to
 * the top on load and on every chapter change, a before/after image slider, and two links opened
 * in the default browser. Picking a scenery item loads its before and after pictures into two
 * stacked images. The slider value, as a fraction of its maximum, sets the width of the clip that
 * shows the standard picture and where the divider line sits. Size changes redo the clip so the
 * split keeps its proportion.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Obsidian.Pages
{
    public partial class InfoPage : Page
    {
        private const string ProjectUrl = "https://club.example/minecraft-plus/";

        public InfoPage()
        {
            InitializeComponent();
            // The scroll viewer is looked up in the chapter list's template, so this waits until
            // the page has loaded.
            Loaded += (sender, args) =>
            {
                Chapters.SelectedIndex = 0;
                ScrollToTop();
            };
        }

        private void Chapter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles from nested selectors, so only changes raised by Chapters
            // itself reset the scroll.
            if (e.Source == Chapters)
                ScrollToTop();
        }

        private void ScrollToTop()
        {
            if (Chapters.Template?.FindName("ArticleScroll", Chapters) is ScrollViewer scroll)
                scroll.ScrollToTop();
        }

        private void Scenery_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This can run before the named images exist, and then Comparison_SizeChanged loads
            // them later.
            if (StandardView == null)
                return;

            UpdateComparisonImages();
        }

        private void Comparison_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // An empty standard image means no scene has been loaded yet, so the first size change
            // loads one.
            if (StandardView.Source == null)
                UpdateComparisonImages();

            UpdateSplit();
        }

        private void UpdateComparisonImages()
        {
            if (!(Scenery.SelectedItem is ListBoxItem scene))
                return;

            // For a tag of lake, the files lake-before.jpg and lake-after.jpg are loaded.
            var scenePath = scene.Tag;
            StandardView.Source = LoadScene(scenePath + "-before");
            EnhancedView.Source = LoadScene(scenePath + "-after");
        }

        private static BitmapImage LoadScene(string name)
        {
            var image = new BitmapImage(new Uri("pack://application:,,,/Obsidian;component/Pages/Images/Project/" + name + ".jpg"));
            image.Freeze();

            return image;
        }

        private void Split_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateSplit();
        }

        private void UpdateSplit()
        {
            // ValueChanged can fire while the slider's initial value is set, before these elements
            // are connected.
            if (Split == null || ComparisonLineOffset == null)
                return;

            // Width 800, Value 25 and Maximum 100 give a 200-pixel clip, so the left quarter shows
            // the standard image and the line sits at x 199.
            var width = Comparison.ActualWidth * (Split.Value / Split.Maximum);
            StandardClip.Rect = new Rect(0, 0, width, Comparison.ActualHeight);
            ComparisonLineOffset.X = Math.Max(0, width - 1);
            // At either slider end one image fills the area, so the line is hidden.
            ComparisonLine.Visibility = Split.Value > Split.Minimum && Split.Value < Split.Maximum
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void ProjectLink_Click(object sender, RoutedEventArgs e)
        {
            OpenProjectUrl(ProjectUrl);
        }

        private void ClubLink_Click(object sender, RoutedEventArgs e)
        {
            OpenProjectUrl("https://club.example/minecraft-plus/#application");
        }

        private void OpenProjectUrl(string url)
        {
            try
            {
                // UseShellExecute lets the shell open the URL in the default browser.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Win32Exception)
            {
                // If no browser starts, the address is shown so it can be opened by hand.
                MessageBox.Show(Window.GetWindow(this), "Не удалось открыть браузер. Адрес страницы — " + url, "О проекте", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
