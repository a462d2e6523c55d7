/*
 * Runs the main window of a notes app: it loads a Storage object from one JSON file, builds the
 * sidebar from that data in code, and shows a note editor, category editor, settings page or home
 * screen in ContentArea on demand. Edit handlers change the shared _storage graph directly, then
 * call SaveData to rewrite the whole file and, where titles or membership change, RefreshSidebar
 * to rebuild the sidebar from scratch. Notes and categories move through WPF drag-and-drop, keyed
 * by the "Note" and "Category" formats that DragMove and CategoryDragMove put on the DataObject
 * and that the drop handlers look for. The window draws its own chrome: DWM calls made once the
 * native handle exists set dark mode and the backdrop, and title-bar handlers stand in for the
 * system buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Controls; // for CheckBox, StackPanel, etc.
using System.Windows.Input; // for MouseEventArgs, Cursors, etc.
using System.Windows.Controls.Primitives; // for Thumb

namespace Obsidian
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Extends the DWM frame into the client area by the given margins;
        /// MainWindow_SourceInitialized discards the returned HRESULT.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref MARGINS margins);

        /// <summary>
        /// Sets one DWM attribute on the window handle; the value goes by reference and attrSize
        /// must be its size in bytes, which EnableWin11DarkTitleBar passes as sizeof(int).
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Attribute identifiers for DwmSetWindowAttribute, used only in EnableWin11DarkTitleBar.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;

        /// <summary>
        /// Passed by reference to native code, so field order defines the memory layout and must
        /// stay left, right, top, bottom as four ints.
        /// </summary>
        private struct MARGINS
        {
            public int cxLeftWidth;
            public int cxRightWidth;
            public int cyTopHeight;
            public int cyBottomHeight;
        }
        
        /// <summary>
        /// One JSON file holds the whole Storage graph, in a subfolder of the user's Documents
        /// folder; LoadData and SaveData both create that folder first, so a fresh profile needs no
        /// setup.
        /// </summary>
        private string SavePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Neurix", "notes.json");

        /// <summary>
        /// The single in-memory copy of notes, categories and settings; LoadData may replace it,
        /// which has to happen before RefreshSidebar builds closures over the objects it contains.
        /// </summary>
        private Models.Storage _storage = new();
        private Dictionary<string, bool> _categoryExpandedState = new();
        /// <summary>
        /// Note payload captured by DragStart from the pressed TextBlock's Tag and consumed by
        /// DragMove, which clears it after the drag ends.
        /// </summary>
        private object? _draggedItem;
        /// <summary>
        /// Category captured by CategoryDragStart from a header Border's Tag; CategoryDragMove
        /// clears it after the drag so a later move with no new press starts nothing.
        /// </summary>
        private Models.Category? _draggedCategory;
        /// <summary>
        /// Window-relative press point shared by note and category drags; both move handlers
        /// measure distance from it against the system minimum drag distances.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// Needed because the column width alone cannot say whether the sidebar is shown; restoring
        /// sets a fixed 200 rather than the last dragged width.
        /// </summary>
        private bool _sidebarVisible = true;

        /// <summary>
        /// Order matters: InitializeComponent creates the named elements, the SourceInitialized
        /// handler must be attached before the native handle exists, and LoadData must fill
        /// _storage before RefreshSidebar builds from it. The home screen waits for Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            SourceInitialized += MainWindow_SourceInitialized;
            StateChanged += MainWindow_StateChanged;
            LoadData();
            RefreshSidebar();

            // Set the icon image in the title bar
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Obsidian.png");
            // The title-bar image is set only when the file sits in the executable's folder;
            // otherwise AppLogoImage keeps whatever the XAML gives it.
            if (File.Exists(iconPath))
                AppLogoImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath));

            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Passes nulls because HomeScreen_Click uses neither argument.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            HomeScreen_Click(null, null);
        }
        /// <summary>
        /// Adds an 8-pixel inset around WindowBorder only while maximized and removes it otherwise;
        /// thickness is 1 in both branches, so only the margin differs.
        /// </summary>
        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            if (WindowState == System.Windows.WindowState.Maximized)
            {
                WindowBorder.Margin = new Thickness(8, 8, 8, 8);
                WindowBorder.BorderThickness = new Thickness(1);
            }
            else
            {
                WindowBorder.Margin = new Thickness(0);
                WindowBorder.BorderThickness = new Thickness(1);
            }

        }

        // Toggle sidebar visibility
        private void ToggleSidebarBtn_Click(object sender, RoutedEventArgs e)
        {
            // Collapsing the splitter along with zeroing the column leaves nothing to drag the
            // hidden sidebar open with; the flag flips after the branch, so the first click, with
            // the flag true, hides.
            if (_sidebarVisible)
            {
                // Fully hide sidebar and splitter
                SidebarColumn.Width = new GridLength(0);
                GridSplitter.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                // Restore sidebar and splitter
                SidebarColumn.Width = new GridLength(200);
                GridSplitter.Visibility = System.Windows.Visibility.Visible;
            }
            _sidebarVisible = !_sidebarVisible;
            
        }

        /// <summary>
        /// Runs once the native window exists; WindowInteropHelper.Handle is zero before this
        /// point, so both DWM calls must wait for this event rather than run in the constructor.
        /// </summary>
        private void MainWindow_SourceInitialized(object? sender, EventArgs e)
        {
            EnableWin11DarkTitleBar();

            // Enable Aero Glass border using DWM (for workstation style)
            var hwnd = new WindowInteropHelper(this).Handle;
            var margins = new MARGINS { cxLeftWidth = 1, cxRightWidth = 1, cyTopHeight = 1, cyBottomHeight = 1 };
            DwmExtendFrameIntoClientArea(hwnd, ref margins);
        }

        /// <summary>
        /// Only the left button acts. A double-click toggles maximize; a single press calls the
        /// inherited parameterless Window.DragMove, not the note-drag handler of the same name
        /// below, and that call needs the left button to be down.
        /// </summary>
        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                if (e.ClickCount == 2)
                {
                    // Optional: double-click toggles maximize
                    if (WindowState == System.Windows.WindowState.Maximized)
                        WindowState = System.Windows.WindowState.Normal;
                    else
                        WindowState = System.Windows.WindowState.Maximized;
                }
                else
                    DragMove();
            }
        }

        private void Minimize_Click(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);

        /// <summary>
        /// Works as a toggle, so one button both maximizes and restores; MainWindow_StateChanged
        /// then adjusts the border margin.
        /// </summary>
        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == System.Windows.WindowState.Maximized)
            {
                SystemCommands.RestoreWindow(this);
            }
            else
            {
                SystemCommands.MaximizeWindow(this);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => SystemCommands.CloseWindow(this);

        /// <summary>
        /// Both attributes take an int by reference; 1 turns the dark-mode flag on. Return codes
        /// are discarded and nothing here depends on either call succeeding.
        /// </summary>
        void EnableWin11DarkTitleBar()
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            int useImmersive = 1;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useImmersive, sizeof(int));

            int backdropType = 2; // Mica backdrop
            DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref backdropType, sizeof(int));
        }

        // -------------------- Data --------------------

        private void LoadData()
        {
            // The folder is created even on load so a later save cannot fail on a missing
            // directory. With no file, _storage stays the empty Storage from its initializer; a
            // JSON literal null falls back to a new Storage, while malformed JSON throws out of
            // the constructor.
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            if (File.Exists(SavePath))
            {
                var json = File.ReadAllText(SavePath);
                _storage = JsonSerializer.Deserialize<Models.Storage>(json) ?? new();
            }
        }

        /// <summary>
        /// Rewrites the entire file, indented, on every call; title and content boxes call this on
        /// each keystroke, so each save costs time in proportion to the size of all notes together.
        /// </summary>
        private void SaveData()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            var json = JsonSerializer.Serialize(_storage, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SavePath, json);
        }



        // -------------------- Sidebar --------------------

        private void RefreshSidebar()
        {
            // Save expansion state before clearing
            foreach (var child in Sidebar.Children.OfType<System.Windows.Controls.Border>().Where(b => b.Child is System.Windows.Controls.Expander))
            {
                var expander = (System.Windows.Controls.Expander)child.Child;
                if (expander.Header is string title)
                {
                    var cat = _storage.Categories.FirstOrDefault(c => c.Title == title);
                    if (cat != null)
                        cat.IsExpanded = expander.IsExpanded;
                }
            }
            // From here the sidebar is rebuilt from _storage; no old element survives, so hover
            // backgrounds reset and every handler closure is created anew over the current
            // objects.
            Sidebar.Children.Clear();

            // Local factory for the fixed top entries: glyph and label in a row inside a rounded
            // Border that highlights on hover. Clicks fire on MouseLeftButtonUp of the Border, so
            // clickHandler receives the Border as sender, which Add_Click uses as the popup's
            // placement target.
            System.Windows.Controls.Border CreateSidebarItem(string text, System.Windows.RoutedEventHandler clickHandler, string iconGlyph)
            {
                // Icon (Segoe MDL2 Assets)
                var icon = new System.Windows.Controls.TextBlock
                {
                    Text = iconGlyph,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#888")),
                    FontSize = 14,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0)
                };

                // Text
                var label = new System.Windows.Controls.TextBlock
                {
                    Text = text,
                    FontSize = 14,
                    FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                    Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#888")),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                // Horizontal row so the icon's right margin of 10 separates it from the label.
                var panel = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                panel.Children.Add(icon);
                panel.Children.Add(label);

                var border = new System.Windows.Controls.Border
                {
                    Child = panel,
                    Background = System.Windows.Media.Brushes.Transparent,
                    Padding = new Thickness(5),
                    CornerRadius = new CornerRadius(4),
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                // Hover effect
                border.MouseEnter += (s, e) =>
                {
                    border.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(50, 50, 50));
                };
                border.MouseLeave += (s, e) =>
                {
                    border.Background = System.Windows.Media.Brushes.Transparent;
                };

                // Click event
                border.MouseLeftButtonUp += (s, e) => clickHandler(s, e);

                return border;
            }

            // Fixed navigation entries, rebuilt on every refresh like the rest of the sidebar.
            var topStack = new StackPanel { Margin = new Thickness(10) };
            // The adapters pass null event args because the targets are typed for
            // MouseButtonEventArgs; HomeScreen_Click and Settings_Click use neither argument and
            // Add_Click uses only the sender.
            topStack.Children.Add(CreateSidebarItem("Home", (s, e) => HomeScreen_Click(s, null), "\xE80F"));  // Home
            topStack.Children.Add(CreateSidebarItem("Settings", (s, e) => Settings_Click(s, null), "\xE713"));      // Settings
            topStack.Children.Add(CreateSidebarItem("Create", (s, e) => Add_Click(s, null), "\xE109")); // Create
            

            Sidebar.Children.Add(topStack);

            // Helper to create a note item
            UIElement CreateNoteItem(string title, Models.Note note)
            {
                // Row for one unsorted note. The TextBlock rather than the Border carries the Note
                // in Tag plus the click and drag handlers, because DragStart only reads the
                // payload from a TextBlock sender.
                var border = new System.Windows.Controls.Border
                {
                    CornerRadius = new CornerRadius(5),
                    Background = System.Windows.Media.Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                // Tag holds the Note object itself, which becomes the drag payload and is matched
                // by reference in the drop handlers' Remove and Contains calls.
                var noteTextBlock = new System.Windows.Controls.TextBlock
                {
                    Text = title,
                    FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                    Tag = note,
                    FontSize = 14,
                    Padding = new Thickness(5),
                    Foreground = System.Windows.Media.Brushes.LightGray,
                    FontWeight = System.Windows.FontWeights.Normal,
                    Background = System.Windows.Media.Brushes.Transparent,
                };

                // Hover effect
                border.MouseEnter += (s, e) =>
                {
                    border.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(50, 50, 50));
                };
                border.MouseLeave += (s, e) =>
                {
                    border.Background = System.Windows.Media.Brushes.Transparent;
                };

                // Click event
                noteTextBlock.MouseLeftButtonUp += (s, e) => ShowNote(note, true);
                // Tunneling preview events run before MouseLeftButtonUp, so a press records the
                // drag start and a move past the threshold starts a drag; a press and release
                // without movement still opens the note with unsorted set to true.
                noteTextBlock.PreviewMouseLeftButtonDown += DragStart;
                noteTextBlock.PreviewMouseMove += DragMove;

                border.Child = noteTextBlock;
                return border;
            }

            // Unsorted notes at the top (no box, just the list)
            var unsortedStack = new StackPanel { Margin = new Thickness(10, 0, 10, 0) };
            // Add a divider before Unsorted Notes section if there are unsorted notes or categories
            if (_storage.Unsorted.Count > 0 || _storage.Categories.Count > 0)
            {
                // This divider appears whenever there is anything to list; with no notes and no
                // categories the unsorted block is an empty panel.
                var divider = new Separator { Margin = new Thickness(0, 5, 0, 5) };
                divider.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#333"));
                divider.Height = 1;
                unsortedStack.Children.Add(divider);
            }
            // The header appears only when at least one unsorted note exists, so with notes only
            // in categories this section holds just the divider.
            if (_storage.Unsorted.Count > 0)
            {
                var unsortedHeader = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(5, 0, 0, 5),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                // Header text only; it carries no handlers and is not a drop target of its own,
                // relying on the enclosing Border.
                var headerText = new System.Windows.Controls.TextBlock
                {
                    Text = "Unsorted Notes:",
                    FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                    FontSize = 13,
                    FontWeight = System.Windows.FontWeights.UltraLight, // Extra light weight for "thinner" look
                    FontStyle = System.Windows.FontStyles.Italic,
                    Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#666")),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                unsortedHeader.Children.Add(headerText);
                unsortedStack.Children.Add(unsortedHeader);
            }
            foreach (var note in _storage.Unsorted)
                unsortedStack.Children.Add(CreateNoteItem(note.Title, note));

            // A second divider separates unsorted notes from categories only when both sections
            // are non-empty; with notes but no categories the list ends without one.
            if (_storage.Unsorted.Count > 0 && _storage.Categories.Count > 0)
            {
                var divider = new Separator { Margin = new Thickness(0, 5, 0, 5) };
                divider.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#333"));
                divider.Height = 1;
                unsortedStack.Children.Add(divider);
            }

            // Use the same StackPanel for the Border so fill matches
            var unsortedBorder = new System.Windows.Controls.Border
            {
                AllowDrop = true,
                Child = unsortedStack,
                Margin = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
            };
            // The Border spans the whole unsorted block, header and dividers included, and its
            // Transparent background is non-null, which makes its empty space hit-testable for
            // drag events.
            unsortedBorder.Drop += UnsortedList_Drop;
            unsortedBorder.DragOver += UnsortedList_DragOver;
            Sidebar.Children.Add(unsortedBorder);

            // Show categories with visible notes list and header for drag-and-drop
            foreach (var cat in _storage.Categories)
            {
                // One panel per category holds the header and the notes list; AllowDrop here lets
                // drops anywhere on either part reach the Drop and DragOver handlers below.
                var catPanel = new StackPanel
                {
                    AllowDrop = true, // Allow dropping onto categories
                    Margin = new Thickness(0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                };
                // Initial visibility comes from cat.IsExpanded, which is saved with the data, so
                // expansion survives both sidebar rebuilds and restarts.
                var notesStack = new StackPanel { Margin = new Thickness(10, 2, 0, 5),
                    Visibility = cat.IsExpanded ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
                };

                var headerPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = System.Windows.Media.Brushes.Transparent,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    Tag = cat // Store category on header panel for easy access
                };
                // The arrow glyph is chosen from the same flag and is swapped in place by the
                // header click handler, keeping glyph and list visibility in step.
                var arrow = new System.Windows.Controls.TextBlock
                {
                    Text = cat.IsExpanded ? "\xE70D" : "\xE70E", // ChevronDown or ChevronRight
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 8,
                    Foreground = System.Windows.Media.Brushes.LightGray,
                    Margin = new Thickness(0, 0, 5, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                var catTitle = new System.Windows.Controls.TextBlock
                {
                    Text = cat.Title,
                    FontSize = 16,
                    FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                    Foreground = System.Windows.Media.Brushes.White,
                    Background = System.Windows.Media.Brushes.Transparent
                };
                // CategoryDragStart reads the category from this Border's Tag, because this Border
                // is the element the preview drag handlers are attached to.
                var headerBorder = new System.Windows.Controls.Border
                {
                    Child = headerPanel,
                    Padding = new Thickness(5),
                    Margin = new Thickness(10, 0, 10, 0),
                    Background = System.Windows.Media.Brushes.Transparent,
                    CornerRadius = new CornerRadius(4),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    Tag = cat
                };
                headerBorder.MouseEnter += (s, e) => headerBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 50, 50));
                headerBorder.MouseLeave += (s, e) => headerBorder.Background = System.Windows.Media.Brushes.Transparent;
                // ClickCount 2 clears the content area and opens the category editor; any other
                // press toggles expansion in place, updating the arrow and list without a full
                // rebuild, then saves the new IsExpanded.
                headerBorder.MouseLeftButtonDown += (s, e) =>
                {
                    if (e.ClickCount == 2)
                    {
                        // Show category details in content area
                        ContentArea.Children.Clear();
                        ShowCategoryDetails(cat);
                    }
                    else
                    {
                        cat.IsExpanded = !cat.IsExpanded;
                        arrow.Text = cat.IsExpanded ? "\xE70D" : "\xE70E";
                        notesStack.Visibility = cat.IsExpanded ? Visibility.Visible : Visibility.Collapsed;
                        SaveData();
                    }
                };
                // Drag and drop for categories
                headerBorder.PreviewMouseLeftButtonDown += CategoryDragStart;
                // Preview handlers run before the bubbling MouseLeftButtonDown above, so a single
                // press both records the drag start and toggles expansion.
                headerBorder.PreviewMouseMove += CategoryDragMove;

                headerPanel.Children.Add(arrow);
                headerPanel.Children.Add(catTitle);
                catPanel.Children.Add(headerBorder);

                // Category panel drop for notes and categories
                catPanel.Drop += (s, e) =>
                {
                    // Note drop
                    if (e.Data.GetDataPresent("Note"))
                    {
                        // The note is removed from Unsorted and from every category, this one
                        // included, before being added here, so a note held in one list ends up in
                        // this category once, at the end; dropping a note on its own category
                        // moves it to the bottom. The early return skips the category branch.
                        var dataObj = e.Data.GetData("Note") as Models.Note;
                        if (dataObj != null)
                        {
                            _storage.Unsorted.Remove(dataObj);
                            foreach (var c in _storage.Categories)
                                c.Notes.Remove(dataObj);
                            if (!cat.Notes.Contains(dataObj))
                                cat.Notes.Add(dataObj);
                            SaveData();
                            RefreshSidebar();
                            e.Handled = true;
                            return;
                        }
                    }
                    // Category drop (reorder)
                    if (e.Data.GetDataPresent("Category"))
                    {
                        // Reorder by index captured before removal: with [A, B, C], dragging A
                        // onto C gives 0 and 2, RemoveAt(0) leaves [B, C] and Insert(2) appends,
                        // giving [B, C, A]; dragging C onto A gives 2 and 0, yielding [C, A, B].
                        // Dropping a category on itself only marks the event handled.
                        var dataObj = e.Data.GetData("Category") as Models.Category;
                        if (dataObj != null)
                        {
                            if (dataObj != cat)
                            {
                                var oldIndex = _storage.Categories.IndexOf(dataObj);
                                var newIndex = _storage.Categories.IndexOf(cat);
                                _storage.Categories.RemoveAt(oldIndex);
                                _storage.Categories.Insert(newIndex, dataObj);
                                SaveData();
                                RefreshSidebar();
                            }
                            e.Handled = true;
                        }
                    }
                };

                // Category panel DragOver to allow drop
                catPanel.DragOver += (s, e) =>
                {
                    // Advertises Move for both payload kinds so the cursor shows a valid drop over
                    // any category; marking the event handled stops it bubbling to outer
                    // containers.
                    if (e.Data.GetDataPresent("Note") || e.Data.GetDataPresent("Category"))
                        e.Effects = System.Windows.DragDropEffects.Move;
                    else
                        e.Effects = System.Windows.DragDropEffects.None;
                    e.Handled = true;
                };

                // Category notes repeat the unsorted row pattern, but the click passes unsorted as
                // false plus the owning category, which ShowNote's delete button needs to remove
                // the note from the right list.
                foreach (var note in cat.Notes)
                {
                    // Create a border for the note with hover effect
                    var noteBorder = new System.Windows.Controls.Border
                    {
                        Padding = new Thickness(5, 2, 5, 2),
                        Margin = new Thickness(0, 0, 15, 0), // Equal right margin for all notes
                        CornerRadius = new CornerRadius(4),
                        Background = System.Windows.Media.Brushes.Transparent,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
                    };
                    // Tag again holds the Note object itself, so DragStart reads the same kind of
                    // payload whichever list the note comes from.
                    var noteBlock = new System.Windows.Controls.TextBlock
                    {
                        Text = note.Title,
                        Tag = note,
                        FontSize = 14,
                        FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                        Margin = new Thickness(15, 0, 0, 0),
                        Foreground = System.Windows.Media.Brushes.LightGray,
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    noteBorder.MouseEnter += (s, e) => noteBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 50, 50));
                    noteBorder.MouseLeave += (s, e) => noteBorder.Background = System.Windows.Media.Brushes.Transparent;
                    noteBlock.MouseLeftButtonUp += (s, e) => ShowNote(note, false, cat);
                    noteBlock.PreviewMouseLeftButtonDown += DragStart;
                    noteBlock.PreviewMouseMove += DragMove;
                    noteBorder.Child = noteBlock;
                    notesStack.Children.Add(noteBorder);
                }
                catPanel.Children.Add(notesStack);
                Sidebar.Children.Add(catPanel);
            }
        }

        // --- Category Drag-and-Drop ---
        private void CategoryDragStart(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Records the press point on every header press; _draggedCategory is set only when the
            // sender is a Border tagged with a Category, as each header Border built in
            // RefreshSidebar is.
            _dragStart = e.GetPosition(null);
            if (sender is System.Windows.Controls.Border border && border.Tag is Models.Category cat)
                _draggedCategory = cat;
        }
        private void CategoryDragMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // A drag starts only after the pointer leaves the system drag rectangle with the
            // button held; with a minimum of 4 pixels, a 3-pixel jitter does nothing. DoDragDrop
            // blocks until the drop ends, so the target's Drop handler has already run, possibly
            // rebuilding the sidebar, before _draggedCategory is reset.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && _draggedCategory != null)
            {
                Point pos = e.GetPosition(null);
                if (Math.Abs(pos.X - _dragStart.X) > System.Windows.SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(pos.Y - _dragStart.Y) > System.Windows.SystemParameters.MinimumVerticalDragDistance)
                {
                    DataObject dragData = new DataObject("Category", _draggedCategory);
                    System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, dragData, System.Windows.DragDropEffects.Move);
                    _draggedCategory = null; // Reset after drag
                }
            }
        }

        // --- Category details ---

        private void ShowCategoryDetails(Models.Category cat)
        {
            // Editor for one category: title with delete icon, note box with placeholder text,
            // per-note rename and delete rows, and an optional creation date. Edits write straight
            // into cat and save at once; the view is a snapshot rebuilt only by calling this
            // method again.
            ContentArea.Children.Clear();
            var panel = new StackPanel { Margin = new Thickness(10) };

            var titleGrid = new Grid();
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleBoxCat = new TextBox
            {
                Text = cat.Title,
                FontSize = 25,
                FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Black,
                Foreground = System.Windows.Media.Brushes.White
            };

            // Each keystroke renames the category, saves and rebuilds the sidebar; the TextBox
            // lives in ContentArea, which RefreshSidebar leaves alone, so typing keeps focus. Text
            // was set in the initializer before this handler was attached, so building the view
            // triggers no save.
            titleBoxCat.TextChanged += (ts, te) =>
            {
                cat.Title = titleBoxCat.Text;
                SaveData();
                RefreshSidebar();
            };

            Grid.SetColumn(titleBoxCat, 0);
            titleGrid.Children.Add(titleBoxCat);

            // Delete TextBlock with Segoe MDL2 Assets font
            var deleteIcon = new TextBlock
            {
                Text = "\xE74D", // Delete icon
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 16,
                Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#555")),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };

            deleteIcon.MouseEnter += (s, e) =>
            {
                deleteIcon.Foreground = System.Windows.Media.Brushes.White;
            };
            deleteIcon.MouseLeave += (s, e) =>
            {
                deleteIcon.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#555"));
            };

            deleteIcon.MouseLeftButtonUp += (ds, de) =>
            {
                // The category is removed along with its notes, which stay in cat.Notes and are
                // not moved to Unsorted.
                if (MessageBox.Show("Delete this category?", "Confirm", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    _storage.Categories.Remove(cat);
                    SaveData();
                    RefreshSidebar();
                    ContentArea.Children.Clear();
                }
            };

            Grid.SetColumn(deleteIcon, 1);
            titleGrid.Children.Add(deleteIcon);

            panel.Children.Add(titleGrid);

            panel.Children.Add(new Separator { Margin = new Thickness(0, 5, 0, 5), Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#333")) });

            // The placeholder is real text shown in gray when the stored note is null or empty;
            // the same literal is what the TextChanged, GotFocus and LostFocus handlers compare
            // against, so all occurrences must stay identical.
            var noteBox = new TextBox
            {
                Text = string.IsNullOrEmpty(cat.Note) ? "Enter category note..." : cat.Note,
                Foreground = string.IsNullOrEmpty(cat.Note) ? System.Windows.Media.Brushes.Gray : System.Windows.Media.Brushes.White,
                FontSize = 16,
                AcceptsReturn = true,
                FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Black,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Top,
                MinHeight = 30,
            };

            // Text equal to the placeholder is never saved, which also keeps LostFocus from
            // storing it. Clearing the box saves an empty string; LostFocus then puts the
            // placeholder back without saving it.
            noteBox.TextChanged += (ns, ne) =>
            {
                if (noteBox.Text != "Enter category note...")
                {
                    cat.Note = noteBox.Text;
                    SaveData();
                }
            };
            // Clearing the placeholder fires TextChanged with an empty string and saves an empty
            // note, matching what was already stored, since the placeholder only shows for an
            // empty note.
            noteBox.GotFocus += (ns, ne) =>
            {
                if (noteBox.Text == "Enter category note...")
                {
                    noteBox.Text = "";
                    noteBox.Foreground = System.Windows.Media.Brushes.White;
                }
            };
            // Whitespace-only text also brings the placeholder back; that assignment fires
            // TextChanged, whose guard skips saving, so cat.Note keeps the last typed text.
            noteBox.LostFocus += (ns, ne) =>
            {
                if (string.IsNullOrWhiteSpace(noteBox.Text))
                {
                    noteBox.Text = "Enter category note...";
                    noteBox.Foreground = System.Windows.Media.Brushes.Gray;
                }
            };

            panel.Children.Add(noteBox);

            panel.Children.Add(new Separator { Margin = new Thickness(0, 5, 0, 5), Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#333")) });

            // The count is read once when the view is built; deleting a note below refreshes it by
            // rebuilding the whole view.
            panel.Children.Add(new TextBlock
            {
                Text = $"Total Notes: {cat.Notes.Count}",
                FontWeight = FontWeights.Bold,
                FontSize = 16,
                FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                Foreground = System.Windows.Media.Brushes.White,
            });


            // One rename-and-delete row per note; as with the category title, each keystroke in a
            // row saves and rebuilds the sidebar.
            foreach (var note in cat.Notes)
            {
                var noteRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };

                // Zero selection opacity, a transparent selection brush and no focus visual make
                // the rename box look like plain text while it stays editable.
                var noteName = new TextBox { Text = note.Title, Width = 200, FontSize = 16, FontFamily = new System.Windows.Media.FontFamily("Calibri"), VerticalAlignment = System.Windows.VerticalAlignment.Center, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Black, Foreground = System.Windows.Media.Brushes.White, CaretBrush = System.Windows.Media.Brushes.White, FocusVisualStyle = null, SelectionBrush = System.Windows.Media.Brushes.Transparent, SelectionOpacity = 0 };
                noteName.TextChanged += (ns, ne) =>
                {
                    note.Title = noteName.Text;
                    SaveData();
                    RefreshSidebar();
                };

                var deleteNoteIcon = new TextBlock
                {
                    Text = "\xE74D", // Delete icon
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), // Correct font!
                    FontSize = 16,
                    Background = System.Windows.Media.Brushes.Transparent,
                    Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#555")),
                    Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                };

                // IMPORTANT: Prevent focus so TextBox focus doesn't steal hover
                deleteNoteIcon.Focusable = false;
                deleteNoteIcon.IsHitTestVisible = true;

                deleteNoteIcon.MouseEnter += (s, e) =>
                {
                    deleteNoteIcon.Foreground = System.Windows.Media.Brushes.White;
                };
                deleteNoteIcon.MouseLeave += (s, e) =>
                {
                    deleteNoteIcon.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#555"));
                };
                // After removal the whole view is rebuilt through ShowCategoryDetails, which
                // clears ContentArea itself, so the count and rows match the data.
                deleteNoteIcon.MouseLeftButtonUp += (ns, ne) =>
                {
                    if (MessageBox.Show($"Delete note '{note.Title}'?", "Confirm", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        cat.Notes.Remove(note);
                        SaveData();
                        RefreshSidebar();
                        ShowCategoryDetails(cat);
                    }
                };

                noteRow.Children.Add(noteName);
                noteRow.Children.Add(deleteNoteIcon);

                panel.Children.Add(noteRow);
            }

            // Grid for creation date
            var bottomGrid = new Grid();
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            
            // The date is built only when the setting is on; the bottom grid is added either way
            // and stays empty otherwise. The format gives day, abbreviated month name from the
            // current culture, year, and a 12-hour time with AM/PM designator.
            if (_storage.ShowCreationDate)
            {
                // Creation date
                var creationDateText = new TextBlock
                {
                    Text = $"{cat.CreatedAt:dd MMM yyyy, hh:mm tt}",
                    Foreground = System.Windows.Media.Brushes.Gray,
                    FontSize = 12,
                    FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                    Margin = new Thickness(0, 10, 0, 0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                Grid.SetColumn(creationDateText, 1);
                bottomGrid.Children.Add(creationDateText);
            }

            panel.Children.Add(bottomGrid);
            ContentArea.Children.Add(panel);
        }

        // --- Drag-and-drop ---

        private void DragStart(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Captures the press point and the TextBlock's Tag as the payload for DragMove.
            _dragStart = e.GetPosition(null);
            if (sender is TextBlock tb)
                _draggedItem = tb.Tag;
        }
        private void DragMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Same threshold test as CategoryDragMove, but the payload goes under the "Note"
            // format that both drop targets accept. DoDragDrop is modal, so the target may rebuild
            // the sidebar and detach sender before _draggedItem is cleared.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && _draggedItem != null)
            {
                Point pos = e.GetPosition(null);
                if (Math.Abs(pos.X - _dragStart.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(pos.Y - _dragStart.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    DataObject dragData = new DataObject("Note", _draggedItem);
                    System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, dragData, System.Windows.DragDropEffects.Move);
                    _draggedItem = null; // Reset after drag
                }
            }
        }
        /// <summary>
        /// Moves a dropped note back to Unsorted: it is removed from every category, and the
        /// Contains check keeps a note already in Unsorted from being added twice, so dropping an
        /// unsorted note here leaves the order unchanged. Category payloads are ignored.
        /// </summary>
        private void UnsortedList_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("Note"))
            {
                var dataObj = e.Data.GetData("Note") as Models.Note;
                if (dataObj != null)
                {
                    foreach (var c in _storage.Categories)
                        c.Notes.Remove(dataObj);
                    if (!_storage.Unsorted.Contains(dataObj))
                        _storage.Unsorted.Add(dataObj);
                    SaveData();
                    RefreshSidebar();
                    e.Handled = true;
                }
            }
        }
        /// <summary>
        /// Only notes are accepted here; a dragged category shows the no-drop cursor over the
        /// unsorted block.
        /// </summary>
        private void UnsortedList_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("Note"))
                e.Effects = System.Windows.DragDropEffects.Move;
            else
                e.Effects = System.Windows.DragDropEffects.None;
            e.Handled = true;
        }

        // -------------------- Content --------------------

        private void ShowNote(Models.Note note, bool unsorted, Models.Category? cat = null)
        {
            // Note editor. The unsorted flag and optional cat tell the delete button which list
            // owns the note: Unsorted when true, otherwise cat.Notes through a null-conditional,
            // so a null cat with unsorted false removes nothing from storage.
            ContentArea.Children.Clear();
            var panel = new StackPanel { Margin = new Thickness(10) };

            var titleGrid = new Grid();
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleBox = new TextBox
            {
                Text = note.Title,
                FontSize = 25,
                FontWeight = FontWeights.Bold,
                FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                Padding = new Thickness(5),
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Black,
                Foreground = System.Windows.Media.Brushes.White
            };
            // Same pattern as the category title: each keystroke renames, saves and rebuilds the
            // sidebar, and building the view saves nothing because Text was set before this
            // handler.
            titleBox.TextChanged += (ts, te) =>
            {
                note.Title = titleBox.Text;
                SaveData();
                RefreshSidebar();
            };
            Grid.SetColumn(titleBox, 0);
            titleGrid.Children.Add(titleBox);

            var deleteBtn = new Button
            {
                Content = "\xE107", // delete symbol in MDL2 assets
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 16,
                Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#555")),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(5, 0, 0, 0),
                Focusable = false
            };

            deleteBtn.MouseEnter += (s, e) =>
            {
                deleteBtn.Foreground = System.Windows.Media.Brushes.White;
            };
            deleteBtn.MouseLeave += (s, e) =>
            {
                deleteBtn.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#555"));
            };

            // A bare ContentPresenter template drops the standard button chrome, including its
            // hover and pressed backgrounds, so only the glyph shows and the MouseEnter and
            // MouseLeave handlers give the only hover feedback.
            deleteBtn.Template = new ControlTemplate(typeof(Button))
            {
                VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
            };
            // After a confirmed delete the content area is left empty rather than showing the home
            // screen.
            deleteBtn.Click += (ds, de) =>
            {
                if (MessageBox.Show("Delete this note?", "Confirm", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    if (unsorted)
                        _storage.Unsorted.Remove(note);
                    else
                        cat?.Notes.Remove(note);

                    SaveData();
                    RefreshSidebar();
                    ContentArea.Children.Clear();
                }
            };
            Grid.SetColumn(deleteBtn, 1);
            titleGrid.Children.Add(deleteBtn);

            panel.Children.Add(titleGrid);

            panel.Children.Add(new Separator { Margin = new Thickness(0, 5, 0, 5), Height = 1, Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#333")) });

            // Uses the same placeholder scheme as the category note box, keyed on its own literal,
            // which the three handlers below must match exactly.
            var contentBox = new TextBox
            {
                Text = string.IsNullOrEmpty(note.Content) ? "Enter note content..." : note.Content,
                AcceptsReturn = true,
                FontSize = 14,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                TextWrapping = TextWrapping.Wrap,
                Padding = new Thickness(5),
                Background = System.Windows.Media.Brushes.Black,
                Foreground = string.IsNullOrEmpty(note.Content) ? System.Windows.Media.Brushes.Gray : System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0)
            };
            // Saves on every keystroke except when the text equals the placeholder, so restoring
            // the placeholder on blur writes nothing.
            contentBox.TextChanged += (s, e) =>
            {
                if (contentBox.Text != "Enter note content...")
                {
                    note.Content = contentBox.Text;
                    SaveData();
                }
            };
            // Clearing the placeholder on focus fires TextChanged with an empty string, saving the
            // note content as empty, which it already was.
            contentBox.GotFocus += (s, e) =>
             {
                 if (contentBox.Text == "Enter note content...")
                 {
                     contentBox.Text = "";
                     contentBox.Foreground = System.Windows.Media.Brushes.White;
                 }
             };
            // Whitespace-only content brings back the placeholder; the guard in TextChanged keeps
            // the last typed text in note.Content.
            contentBox.LostFocus += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(contentBox.Text))
                {
                    contentBox.Text = "Enter note content...";
                    contentBox.Foreground = System.Windows.Media.Brushes.Gray;
                }
            };

            panel.Children.Add(contentBox);


            // creation date grid
            var noteBoxBottomGrid = new Grid();
            noteBoxBottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            noteBoxBottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Read only while building, so toggling the setting affects notes opened afterwards;
            // the format matches the category view.
            if (_storage.ShowCreationDate)
            {
                // Creation date
                var creationDateText = new TextBlock
                {
                    Text = $"{note.CreatedAt:dd MMM yyyy, hh:mm tt}",
                    Foreground = System.Windows.Media.Brushes.Gray,
                    FontSize = 12,
                    FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                    Margin = new Thickness(0, 10, 0, 0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                Grid.SetColumn(creationDateText, 1);
                noteBoxBottomGrid.Children.Add(creationDateText);
            }
            panel.Children.Add(noteBoxBottomGrid);
            ContentArea.Children.Add(panel);
        }

        // -------------------- Add/Edit --------------------

        private void Add_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // StaysOpen false closes the menu when the user clicks elsewhere; AllowsTransparency
            // lets the popup render non-opaque parts such as the shadow effect below.
            var popup = new Popup
            {
                StaysOpen = false,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                AllowsTransparency = true
            };
            // When the sender is not a FrameworkElement, the popup gets no placement target.
            if (sender is FrameworkElement fe)
                popup.PlacementTarget = fe;

            var menuPanel = new StackPanel
            {
                Background = System.Windows.Media.Brushes.Black,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Margin = new Thickness(0),
                MinWidth = 150,
                MinHeight = 55
            };

            // Each entry runs its action before closing the popup, so the sidebar rebuild in the
            // action happens while the popup is still open.
            void AddMenuItem(string text, Action action)
            {
                var tb = new TextBlock
                {
                    Text = text,
                    Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#999")),
                    Padding = new Thickness(8, 4, 8, 4),
                    FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                    FontSize = 14,
                    Cursor = Cursors.Hand
                };
                tb.MouseEnter += (s, ev) => tb.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 40, 40));
                tb.MouseLeave += (s, ev) => tb.Background = System.Windows.Media.Brushes.Transparent;
                tb.MouseLeftButtonUp += (s, ev) =>
                {
                    action();
                    popup.IsOpen = false;
                };
                menuPanel.Children.Add(tb);
            }

            AddMenuItem("Add Category", () =>
            {
                // New categories are appended, so they appear last in the sidebar; the fixed title
                // can repeat, since nothing checks existing titles.
                var cat = new Models.Category { Title = "New Category", CreatedAt = DateTime.Now };
                _storage.Categories.Add(cat);
                SaveData();
                RefreshSidebar();
            });
            AddMenuItem("Add Note", () =>
            {
                // Content starts empty, so ShowNote shows the placeholder for a newly created
                // note.
                var note = new Models.Note { Title = "New Note", Content = "", CreatedAt = DateTime.Now };
                _storage.Unsorted.Add(note); // Add to Unsorted, not a category
                SaveData();
                RefreshSidebar();
            });

            var border = new Border
            {
                Child = menuPanel,
                BorderThickness = new Thickness(1),
                BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#333")),
                Background = System.Windows.Media.Brushes.Black,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    Direction = 270,
                    ShadowDepth = 2,
                    Opacity = 0.5
                }
            };

            popup.Child = border;
            popup.IsOpen = true;
        }

        /// <summary>
        /// Rebuilt every time it opens: a two-row grid whose star row holds the settings and whose
        /// auto row keeps the version text at the bottom right.
        /// </summary>
        private void Settings_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clear the content area
            ContentArea.Children.Clear();

            // Main grid for layout
            var mainGrid = new System.Windows.Controls.Grid
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
            };
            // The star row takes all height left over by the auto row, pushing the version panel
            // to the bottom.
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });  // Settings content (fills)
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });         // Version text

            // Settings content panel (vertical only)
            var panel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new Thickness(40, 40, 40, 0),  // Bottom margin is now in the version row
                Orientation = System.Windows.Controls.Orientation.Vertical // vertical stack
            };

            // Settings label
            panel.Children.Add(new TextBlock
            {
                Text = "Settings",
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                Foreground = System.Windows.Media.Brushes.White,
                Margin = new Thickness(0, 0, 0, 20)
            });

            // Theme dropdown
            var themeBox = new System.Windows.Controls.ComboBox
            {
                FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                Width = 120,
                ItemsSource = new[] { "Dark", "Light" },
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 40, 40)),
                Foreground = System.Windows.Media.Brushes.Black,
                BorderBrush = System.Windows.Media.Brushes.Gray
            };
            themeBox.SelectedItem = _storage.Theme ?? "Dark";
            themeBox.SelectionChanged += (s, ev) =>
            {
                _storage.Theme = themeBox.SelectedItem?.ToString() ?? "Dark";
                SaveData();
            };

            // Creation date display checkbox
            var creationDateCheckbox = new System.Windows.Controls.CheckBox
            {
                IsChecked = _storage.ShowCreationDate,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = System.Windows.Media.Brushes.White
            };
            // IsChecked was set before these handlers were attached, so building the page saves
            // nothing. Views already on screen keep or lack their date until rebuilt, because
            // ShowNote and ShowCategoryDetails read the flag only while building.
            creationDateCheckbox.Checked += (s, ev) =>
            {
                _storage.ShowCreationDate = true;
                SaveData();
            };
            creationDateCheckbox.Unchecked += (s, ev) =>
            {
                _storage.ShowCreationDate = false;
                SaveData();
            };

            // Helper to create a settings row
            Grid MakeSettingRow(string label, UIElement control)
            {
                // The label gets a star column and the control an auto column, so the label takes
                // the leftover width and the control sits at the right edge.
                var row = new Grid
                {
                    Margin = new Thickness(0, 0, 0, 15) // spacing between rows
                };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Label
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) }); // Control

                var lbl = new TextBlock
                {
                    Text = label,
                    FontSize = 14,
                    FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                    Foreground = System.Windows.Media.Brushes.LightGray,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(lbl, 0);

                Grid.SetColumn(control, 1);

                row.Children.Add(lbl);
                row.Children.Add(control);

                return row;
            }

            // Add settings rows to content panel
            panel.Children.Add(MakeSettingRow("Show creation date and time in notes and categories:", creationDateCheckbox));

            // Content goes in the star row; the version panel below goes in the auto row.
            Grid.SetRow(panel, 0);
            mainGrid.Children.Add(panel);

            // Version text in the bottom row, right-aligned, with margin
            var versionPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 20, 20)
            };
            versionPanel.Children.Add(new TextBlock
            {
                Text = "v1.0.0",
                FontSize = 14,
                FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                Foreground = System.Windows.Media.Brushes.Gray
            });
            Grid.SetRow(versionPanel, 1);
            mainGrid.Children.Add(versionPanel);

            ContentArea.Children.Add(mainGrid);
        }
        
        /// <summary>
        /// Both arguments are unused, which lets the constructor path and the sidebar adapter pass
        /// nulls.
        /// </summary>
        private void HomeScreen_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            
            ContentArea.Children.Clear();


            // The 600-pixel minimum height gives the centered panel a fixed area to center in even
            // when ContentArea is shorter.
            var grid = new Grid 
            {
                MinHeight = 600,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
            };
            
            // Create the main vertical StackPanel
            var panel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Orientation = System.Windows.Controls.Orientation.Vertical 
            };

            // The image path is rebuilt from the executable's folder each time the home screen
            // opens, the same file the constructor uses for the title-bar icon.
            var logoImage = new System.Windows.Controls.Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Obsidian.png"), UriKind.RelativeOrAbsolute)),
                Stretch = System.Windows.Media.Stretch.Uniform,
                Width = 150,
                Height = 150,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            };

            // TextBlock to display the message
            var textBlock = new System.Windows.Controls.TextBlock
            {
                Text = $"Neurix",
                FontSize = 48,
                FontWeight = System.Windows.FontWeights.Bold,
                FontFamily = new System.Windows.Media.FontFamily("Calibri"),
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
            };

            // Add to the window
            panel.Children.Add(logoImage);
            panel.Children.Add(textBlock);
            grid.Children.Add(panel);
            ContentArea.Children.Add(grid);
        }

        /// <summary>
        /// Runs on each splitter drag step and clamps in two passes: raise the sidebar to its
        /// MinWidth, then shrink it so the content column keeps its MinWidth; the second clamp wins
        /// if both apply. With total 1000, splitter 5 and content MinWidth 400, the sidebar may be
        /// at most 595, so a width of 700 is reset to 595.
        /// </summary>
        private void GridSplitter_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Clamp the sidebar column width between min and max
            if (SidebarColumn.Width.Value < SidebarColumn.MinWidth)
                SidebarColumn.Width = new GridLength(SidebarColumn.MinWidth);

            // Get the available width for split
            double total = MainGrid.ActualWidth;
            double sidebar = SidebarColumn.Width.Value;
            // Uses the splitter's declared Width, not its rendered width, in the space
            // calculation.
            double splitter = GridSplitter.Width;

            // Prevent content area from going below its MinWidth
            if (total - sidebar - splitter < ContentColumn.MinWidth)
                SidebarColumn.Width = new GridLength(total - splitter - ContentColumn.MinWidth);
        }
    }
}
