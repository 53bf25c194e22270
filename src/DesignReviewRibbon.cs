/*
 * A WPF ContentControl that holds a Ribbon and looks up its elements by XAML name, so a native
 * host can set tab, group and command state, fill the workspace, animation and menu lists, drive
 * key tips with forwarded keyboard messages, and save or restore the ribbon's layout in a text
 * file. Most setters resolve an element with Find and change it through SetState, which maps the
 * CommandEnabled, CommandChecked and CommandVisible flags onto IsEnabled, IsChecked and
 * Visibility. Clicks that bubble up from buttons and menu items reach OnCommand, which sends the
 * element's Tag, or else its Name, to one of three viewers depending on where in the ribbon the
 * click started. The static Current and the two static viewer fields are shared with the bridge
 * classes.
 */
#pragma warning disable 1591

namespace DesignReview
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Controls.Ribbon;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Markup;
    using System.Windows.Media;

    // The ribbon of the host window: a Ribbon parsed from XAML, whose elements' names are their command ids.
    public class DesignReviewRibbon : ContentControl
    {
        /// <summary>
        /// SetState matches exactly one of these values, so a combined flag such as 3 changes
        /// nothing.
        /// </summary>
        public const int CommandEnabled = 1;
        public const int CommandChecked = 2;
        public const int CommandVisible = 4;

        /// <summary>
        /// This is added as a plain string item, so it counts in the animation list's indices while
        /// present.
        /// </summary>
        private const string SelectAnimationText = "Select an animation";
        /// <summary>
        /// These make up a simulated Alt key press and release, which is how SetKeyTipsVisible
        /// opens key tips.
        /// </summary>
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;
        private const int VK_MENU = 0x12;

        /// <summary>
        /// Both arrays are indexed by the theme number 0 to 2 and must stay the same length;
        /// SetCurrentTheme ignores other numbers.
        /// </summary>
        private static readonly Brush[] ThemeBackgrounds = { Brushes.WhiteSmoke, Brushes.LightSteelBlue, Brushes.DimGray };
        private static readonly Brush[] ThemeForegrounds = { Brushes.Black, Brushes.Black, Brushes.White };

        /// <summary>
        /// The host sets this when it creates a ribbon. The bridges act on whichever ribbon was
        /// published last.
        /// </summary>
        internal static DesignReviewRibbon Current;
        /// <summary>
        /// The bridges' SetViewer methods set these. Because they are static, every ribbon instance
        /// uses the same viewers.
        /// </summary>
        internal static IAdDwfViewer QuickAccessToolBarViewer;
        internal static IAdDwfViewer ApplicationMenuViewer;

        private readonly IECompositeViewer compositeViewer;
        /// <summary>
        /// This records items added by AddMenuItem, so RemoveMenuItems removes only those and
        /// leaves the items parsed from XAML.
        /// </summary>
        private readonly List<object> addedMenuItems = new List<object>();
        /// <summary>
        /// Set by the KeyTipService handlers below and by SetKeyTipsVisible.
        /// </summary>
        private bool keyTipsVisible;

        public DesignReviewRibbon(IECompositeViewer compositeViewer)
        {
            this.compositeViewer = compositeViewer;
            // An empty Ribbon keeps the Ribbon property castable until Load replaces the content.
            Content = new Ribbon();
            // The handlers sit on this control, not on the Ribbon, so they still catch clicks
            // after Load swaps the content.
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnCommand));
            AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(OnCommand));
            // This becomes true when key tips start showing and false once one is used.
            KeyTipService.AddActivatingKeyTipHandler(this, (sender, e) => keyTipsVisible = true);
            KeyTipService.AddKeyTipAccessedHandler(this, (sender, e) => keyTipsVisible = false);
        }

        public Ribbon Ribbon
        {
            get { return (Ribbon)Content; }
        }

        private ItemsControl Workspaces
        {
            get { return Find("Workspaces") as ItemsControl; }
        }

        private Selector Animations
        {
            get { return Find("Animations") as Selector; }
        }

        /// <summary>
        /// Replacing Content discards a QAT placed by DesignReviewQATBarBridge.LoadDefaultContent
        /// and any items added to the previous ribbon's lists, so those must be set up again
        /// afterwards.
        /// </summary>
        public void Load()
        {
            Content = ParseDefaultContent();
        }

        public void Load(string file)
        {
            LoadRibbonContent(File.ReadAllText(file));
        }

        public void LoadRibbonContent(string ribbonContent)
        {
            // The parsed root must be a Ribbon; any other root throws InvalidCastException.
            Content = (Ribbon)XamlReader.Parse(ribbonContent);
        }

        public void ShowTab(string id, bool show)
        {
            // If no element has this id, Find returns null and SetState does nothing.
            // ShowContextualTab behaves the same way.
            SetState(Find(id), CommandVisible, show);
        }

        public void EnableTab(string id, bool enable)
        {
            SetState(Find(id), CommandEnabled, enable);
        }

        public void ShowContextualTab(string id, bool show)
        {
            SetState(Find(id), CommandVisible, show);
        }

        public void SetIsPanelEnabled(bool enabled)
        {
            // This walks the whole logical tree, so nested groups are changed too.
            foreach (RibbonGroup group in Descendants(Ribbon).OfType<RibbonGroup>())
            {
                group.IsEnabled = enabled;
            }
        }

        public void UpdateCommandState(int commandFlag, string id, bool show)
        {
            SetState(Find(id), commandFlag, show);
        }

        /// <summary>
        /// A RangeBase coerces the value into its Minimum to Maximum range, a Selector takes it as
        /// an index, and any other element type is left unchanged.
        /// </summary>
        public void UpdateUIValue(string name, int value)
        {
            object element = Find(name);
            if (element is RangeBase range)
            {
                range.Value = value;
            }
            else if (element is Selector list)
            {
                list.SelectedIndex = value;
            }
        }

        public void UpdateUIWithNoValue(string id)
        {
            object element = Find(id);
            if (element is RangeBase range)
            {
                range.Value = range.Minimum;
            }
            else if (element is Selector list)
            {
                list.SelectedIndex = -1;
            }
        }

        public void ProcessKey(IntPtr message)
        {
            // The pointer must address a native MSG; it is copied into a managed MSG and offered
            // to this control's window.
            TranslateAccelerator((MSG)Marshal.PtrToStructure(message, typeof(MSG)));
        }

        public void SetKeyTipsVisible(bool visible)
        {
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            // To show key tips, focus moves into the ribbon and then Alt is fed down and up, as if
            // pressed. This happens only when the tips aren't already showing and the control sits
            // in an HwndSource.
            if (visible && !keyTipsVisible && source != null)
            {
                SetActiveRibbon();
                TranslateAccelerator(new MSG { hwnd = source.Handle, message = WM_SYSKEYDOWN, wParam = new IntPtr(VK_MENU) });
                TranslateAccelerator(new MSG { hwnd = source.Handle, message = WM_SYSKEYUP, wParam = new IntPtr(VK_MENU) });
            }
            else if (!visible)
            {
                KeyTipService.DismissKeyTips();
            }
            // The requested value is stored in every case, including when no window source was
            // found.
            keyTipsVisible = visible;
        }

        public bool IsKeyTipsVisible()
        {
            return keyTipsVisible;
        }

        public bool IsRibbonGetFocus()
        {
            return IsKeyboardFocusWithin;
        }

        public bool DoesRibbonControlAcceptKeyboardInput()
        {
            // This is true only when the focused element inside the ribbon is a text box, for
            // example the text part of an editable combo box.
            return IsKeyboardFocusWithin && Keyboard.FocusedElement is TextBoxBase;
        }

        public void SetActiveRibbon()
        {
            Ribbon.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }

        public void UnpinPanels()
        {
            // On a Ribbon this closes the popup that shows a minimised ribbon's tab.
            Ribbon.IsDropDownOpen = false;
        }

        /// <summary>
        /// Popups are separate windows that keep their screen position, so every open drop-down is
        /// closed when the host window moves. The application menu is appended to the walk;
        /// RibbonApplicationMenu is a RibbonMenuButton.
        /// </summary>
        public void HostWindowMoved()
        {
            UnpinPanels();
            foreach (DependencyObject element in Descendants(Ribbon).Concat(new DependencyObject[] { Ribbon.ApplicationMenu }))
            {
                if (element is RibbonMenuButton menu)
                {
                    menu.IsDropDownOpen = false;
                }
                else if (element is ComboBox list)
                {
                    list.IsDropDownOpen = false;
                }
            }
        }

        public void SetEmbeddedUI(int uiMode)
        {
            // Mode 0 shows the application menu and the QAT, and any other mode hides both. A
            // missing QAT is skipped because SetState ignores null.
            SetState(Ribbon.ApplicationMenu, CommandVisible, uiMode == 0);
            SetState(Ribbon.QuickAccessToolBar, CommandVisible, uiMode == 0);
        }

        public void SetCurrentTheme(int theme)
        {
            if (theme >= 0 && theme < ThemeBackgrounds.Length)
            {
                Ribbon.Background = ThemeBackgrounds[theme];
                Ribbon.Foreground = ThemeForegrounds[theme];
            }
        }

        // The state file: whether the ribbon is minimised, the selected tab, then the shown QAT items' ids.
        public void SaveRibbonState(string file)
        {
            // For example, a minimised ribbon on tab 1 with Save and Undo shown writes the lines
            // "True", "1", "Save", "Undo".
            List<string> lines = new List<string> { Ribbon.IsMinimized.ToString(), Ribbon.SelectedIndex.ToString() };
            if (Ribbon.QuickAccessToolBar != null)
            {
                lines.AddRange(Ribbon.QuickAccessToolBar.Items.OfType<FrameworkElement>().Where(item => item.Visibility == Visibility.Visible).Select(CommandId));
            }
            File.WriteAllLines(file, lines);
        }

        public void LoadRibbonState(string file)
        {
            // A missing file keeps the current state. A file with fewer than two lines throws
            // IndexOutOfRangeException, and unparsable text throws FormatException.
            if (!File.Exists(file))
            {
                return;
            }
            string[] lines = File.ReadAllLines(file);
            Ribbon.IsMinimized = bool.Parse(lines[0]);
            Ribbon.SelectedIndex = int.Parse(lines[1]);
            if (Ribbon.QuickAccessToolBar != null)
            {
                foreach (FrameworkElement item in Ribbon.QuickAccessToolBar.Items.OfType<FrameworkElement>())
                {
                    // Each QAT item stays visible only if its id appears from the third line on,
                    // so a file with no ids collapses every item.
                    SetState(item, CommandVisible, lines.Skip(2).Contains(CommandId(item)));
                }
            }
        }

        public void AddWorkspaceItem(string commandId, string name)
        {
            ItemsControl list = Workspaces;
            if (list != null)
            {
                // The command id goes in Tag, so a click on this item reaches the composite viewer
                // with that id.
                list.Items.Add(new RibbonMenuItem { Header = name, Tag = commandId });
            }
        }

        public void RemoveWorkspaceItem(int workspaceIndex)
        {
            MenuItem item = WorkspaceItem(workspaceIndex);
            if (item != null)
            {
                Workspaces.Items.Remove(item);
            }
        }

        public void RenameWorkspaceItem(int workspaceIndex, string newName)
        {
            MenuItem item = WorkspaceItem(workspaceIndex);
            if (item != null)
            {
                item.Header = newName;
            }
        }

        public void UpdateWorkspaceListCurrent(int layoutIndex)
        {
            ItemsControl list = Workspaces;
            if (list != null)
            {
                foreach (MenuItem item in list.Items.OfType<MenuItem>())
                {
                    // Indices count every item, including ones that are not MenuItems. Only the
                    // item at layoutIndex is checked, and none is checked when the index is out of
                    // range.
                    item.IsChecked = list.Items.IndexOf(item) == layoutIndex;
                }
            }
        }

        public void AddAnimationItem(string name, bool addSelectAnimationText)
        {
            Selector list = Animations;
            if (list != null)
            {
                // The prompt is inserted once, at index 0, which shifts every later index by one
                // for SetAnimationItemsCurSel.
                if (addSelectAnimationText && !list.Items.Contains(SelectAnimationText))
                {
                    list.Items.Insert(0, SelectAnimationText);
                }
                // Duplicate names are added again.
                list.Items.Add(name);
            }
        }

        public void RemoveSelectAnimationText()
        {
            Selector list = Animations;
            if (list != null)
            {
                list.Items.Remove(SelectAnimationText);
            }
        }

        public void ResetAnimationItems()
        {
            Selector list = Animations;
            if (list != null)
            {
                list.Items.Clear();
            }
        }

        public void SetAnimationItemsCurSel(int currentSel)
        {
            Selector list = Animations;
            if (list != null)
            {
                list.SelectedIndex = currentSel;
            }
        }

        public void AddMenuItem(string parentId, string id, string text)
        {
            ItemsControl menu = Find(parentId) as ItemsControl;
            if (menu != null)
            {
                RibbonMenuItem item = new RibbonMenuItem { Header = text, Tag = id };
                addedMenuItems.Add(item);
                menu.Items.Add(item);
            }
        }

        public void RemoveMenuItems(string id)
        {
            ItemsControl menu = Find(id) as ItemsControl;
            if (menu != null)
            {
                // ToList takes a snapshot so items can be removed from the collection during the
                // loop.
                foreach (object item in menu.Items.Cast<object>().Where(addedMenuItems.Contains).ToList())
                {
                    menu.Items.Remove(item);
                    addedMenuItems.Remove(item);
                }
            }
        }

        public void ShowHelp(string helpSource, string helpTopic)
        {
            System.Windows.Forms.Help.ShowHelp(null, helpSource, System.Windows.Forms.HelpNavigator.Topic, helpTopic);
        }

        internal static Ribbon ParseDefaultContent()
        {
            // The resource name must match the embedded file. A missing resource gives a null
            // stream, and XamlReader.Load then throws.
            using (Stream stream = typeof(DesignReviewRibbon).Assembly.GetManifestResourceStream("DesignReview.DefaultRibbon.xaml"))
            {
                return (Ribbon)XamlReader.Load(stream);
            }
        }

        internal static string CommandId(FrameworkElement element)
        {
            // A string Tag wins over Name; an unnamed element without one gives an empty id.
            return element.Tag as string ?? element.Name;
        }

        internal static FrameworkElement FindItem(ItemsControl items, string id)
        {
            // Only direct items are searched, and the first match wins.
            return items == null ? null : items.Items.OfType<FrameworkElement>().FirstOrDefault(item => CommandId(item) == id);
        }

        /// <summary>
        /// A null or non-UIElement target is ignored, as is an unknown flag. CommandChecked affects
        /// only toggle buttons and menu items.
        /// </summary>
        internal static void SetState(object target, int commandFlag, bool value)
        {
            UIElement element = target as UIElement;
            if (element == null)
            {
                return;
            }
            switch (commandFlag)
            {
                case CommandEnabled:
                    element.IsEnabled = value;
                    break;
                case CommandChecked:
                    if (element is ToggleButton toggle)
                    {
                        toggle.IsChecked = value;
                    }
                    else if (element is MenuItem item)
                    {
                        item.IsChecked = value;
                    }
                    break;
                case CommandVisible:
                    element.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                    break;
            }
        }

        internal object Find(string id)
        {
            // FindName uses the namescope of the parsed XAML, so elements created in code, such as
            // added menu items, can't be found by name.
            return Ribbon.FindName(id);
        }

        private MenuItem WorkspaceItem(int index)
        {
            ItemsControl list = Workspaces;
            // An out-of-range index, or an item that is not a MenuItem, gives null.
            return list != null && index >= 0 && index < list.Items.Count ? list.Items[index] as MenuItem : null;
        }

        private void TranslateAccelerator(MSG message)
        {
            // The message goes to the window source hosting this control; it is dropped when the
            // control isn't hosted.
            IKeyboardInputSink sink = PresentationSource.FromVisual(this) as IKeyboardInputSink;
            if (sink != null)
            {
                sink.TranslateAccelerator(ref message, Keyboard.Modifiers);
            }
        }

        // A clicked QAT or application-menu item runs through the viewer that the bridges were given, a picked
        // recent document is opened through the menu's viewer, and any other command through the composite viewer.
        private void OnCommand(object sender, RoutedEventArgs e)
        {
            FrameworkElement source = e.OriginalSource as FrameworkElement;
            if (source == null)
            {
                return;
            }
            string id = CommandId(source);
            // Recent documents are tested first, because a panel placed inside the application
            // menu would also pass the later application-menu test. With no RecentDocuments
            // element the container is null and this test is false. Here the id is the document's
            // full path, taken from Tag.
            if (IsWithin(source, Find("RecentDocuments") as DependencyObject))
            {
                if (ApplicationMenuViewer != null)
                {
                    ApplicationMenuViewer.OpenDocument(id);
                }
                Ribbon.ApplicationMenu.IsDropDownOpen = false;
            }
            else if (IsWithin(source, Ribbon.QuickAccessToolBar))
            {
                if (QuickAccessToolBarViewer != null)
                {
                    QuickAccessToolBarViewer.ExecuteCommand(id);
                }
            }
            else if (IsWithin(source, Ribbon.ApplicationMenu))
            {
                if (ApplicationMenuViewer != null)
                {
                    ApplicationMenuViewer.ExecuteCommand(id);
                }
            }
            else if (compositeViewer != null)
            {
                compositeViewer.ExecuteCommand(id);
            }
        }

        private static bool IsWithin(DependencyObject element, DependencyObject container)
        {
            while (element != null && element != container)
            {
                // The walk climbs logical parents, then visual ones. It returns true on reaching
                // the container and false when it runs out of parents.
                element = LogicalTreeHelper.GetParent(element) ?? (element is Visual ? VisualTreeHelper.GetParent(element) : null);
            }
            return element != null;
        }

        private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
        {
            // A depth-first, parent-before-children walk of the logical tree only, so template
            // parts are not visited.
            foreach (DependencyObject child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            {
                yield return child;
                foreach (DependencyObject descendant in Descendants(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}

#pragma warning restore 1591
