/*
 * Handles files dragged onto the main window and routes the first dropped file to the view model.
 * The drag-over and drop handlers share the same checks: the data must be a file list whose first
 * entry exists on disk. Trade files (.csv, .tsv, .txt, .xlsx) are accepted only when the pointer
 * is on or inside the paste or import trades buttons, and they trigger an import. Video files are
 * accepted anywhere and set the view model's video path. The drag-over handler mirrors the drop
 * logic, so the copy cursor appears only where a drop would do something.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TradeVideoCutter.WpfApp.ViewModels;

namespace TradeVideoCutter.WpfApp
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            DataContext = new MainViewModel();
        }

        private static bool LooksLikeVideoFile(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // Matching ignores case because the extension is lowercased; a path with no extension
            // gives an empty string and matches nothing.
            return ext == ".mp4" || ext == ".mkv" || ext == ".mov" || ext == ".avi" || ext == ".wmv" || ext == ".m4v";
        }

        private static bool LooksLikeTradeFile(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".csv" || ext == ".tsv" || ext == ".txt" || ext == ".xlsx";
        }

        private void Window_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Marks the preview event handled, so the effect set here stands instead of being
            // changed by handlers further along the route.
            e.Handled = true;

            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0)
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            // Only the first file counts; the rest of a multi-file drop is ignored.
            var path = files.FirstOrDefault();
            if (path == null || !File.Exists(path))
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            // The trade check comes first, so a .csv or .txt file outside the trade buttons falls
            // through and is refused, because it is not a video extension.
            if (LooksLikeTradeFile(path) && IsTradeImportTarget(e.OriginalSource as DependencyObject))
            {
                e.Effects = DragDropEffects.Copy;
                return;
            }

            if (LooksLikeVideoFile(path))
            {
                e.Effects = DragDropEffects.Copy;
                return;
            }

            e.Effects = DragDropEffects.None;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Exceptions from the whole drop, including a failing import, are discarded, leaving
            // the window unchanged and showing no message.
            try
            {
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;

                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files == null || files.Length == 0) return;

                var path = files.FirstOrDefault();
                if (path == null || !File.Exists(path)) return;

                // Without a MainViewModel as data context, the drop does nothing.
                var vm = DataContext as MainViewModel;
                if (vm != null)
                {
                    if (LooksLikeTradeFile(path) && IsTradeImportTarget(e.OriginalSource as DependencyObject))
                    {
                        vm.ImportTradesFromFile(path);
                        return;
                    }

                    if (LooksLikeVideoFile(path))
                    {
                        vm.VideoPath = path;
                    }
                }
            }
            catch
            {
            }
        }

        private bool IsTradeImportTarget(DependencyObject origin)
        {
            if (origin == null) return false;
            return IsDescendantOf(origin, PasteTradesButton) || IsDescendantOf(origin, ImportTradesButton);
        }

        /// <summary>
        /// Walks the visual parent chain from the element under the pointer; it returns true when
        /// origin is the target itself or any element nested inside it.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject origin, DependencyObject target)
        {
            var current = origin;
            while (current != null)
            {
                if (current == target) return true;
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }

            return false;
        }
    }
}
