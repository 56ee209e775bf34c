/*
 * Runs the main window of an outline editor: a TreeView whose items each carry a title and a rich
 * text box, edited through menu, toolbar and keyboard commands. Every item is built by
 * CreateNewItem so that Items[0] holds a StackPanel with its RichTextBox and any child items
 * follow from index 1, a layout that the move, indent, save, load and print code all rely on.
 * Edits flow through UpdateDirtyState, which together with DocumentState and Current_Open_File
 * decides whether Save writes directly or asks for a file name, and whether New, Open and closing
 * prompt first. Documents are stored as XML in which each item's content is RTF text, and printing
 * rebuilds the tree as one indented FlowDocument.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Xml;
using System.IO;

namespace Ume
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared commands for the keyboard shortcuts; their gestures are attached in the
        /// constructor, and each Executed handler below forwards to the matching click handler.
        /// </summary>
        public static RoutedCommand EditRoutedCommand = new RoutedCommand();
        public static RoutedCommand AddRoutedCommand = new RoutedCommand();
        public static RoutedCommand AddSubRoutedCommand = new RoutedCommand();
        public static RoutedCommand OpenRoutedCommand = new RoutedCommand();
        public static RoutedCommand SaveRoutedCommand = new RoutedCommand();
        public static RoutedCommand UpRoutedCommand = new RoutedCommand();
        public static RoutedCommand DownRoutedCommand = new RoutedCommand();
        public static RoutedCommand LeftRoutedCommand = new RoutedCommand();
        public static RoutedCommand RightRoutedCommand = new RoutedCommand();

        /// <summary>
        /// Written into the Version element of every saved file by SaveTree.
        /// </summary>
        internal const string APP_VERSION = "1.2ALPHA";
        /// <summary>
        /// Path used by direct saves; empty until a file is opened, loaded at startup or chosen in
        /// the Save As dialog.
        /// </summary>
        private string Current_Open_File = "";
        /// <summary>
        /// Starts as NO_PROMPT so that an empty new window closes without asking to save.
        /// </summary>
        private DOCUMENT_STATE DocumentState = DOCUMENT_STATE.NO_PROMPT;
        /// <summary>
        /// Name of the rich text box last clicked, set in rtb_PreviewMouseDown.
        /// </summary>
        private string currentRichTextBox = null;
        /// <summary>
        /// Counter appended to generated control names and default titles. It is only ever
        /// incremented, so each new box gets a name not yet registered in MainTree's name scope.
        /// </summary>
        private int rtboxIndex = 0;
        /// <summary>
        /// Read by toggleMenuItems, where false enables the per-item menu commands; AddRootItem
        /// sets it to false.
        /// </summary>
        private bool MenuState = false;
        /// <summary>
        /// True once an edit has been recorded since the last open, new or save; the save prompts
        /// in Open and New check it.
        /// </summary>
        private bool MarkDirty = false;
        /// <summary>
        /// Tracks whether a trailing asterisk has already been added to the window title, so that
        /// repeated edits add it only once.
        /// </summary>
        private bool Marked = false;
        private ArrayList arrCurrentFoundItems = new ArrayList();
        /// <summary>
        /// While true, the focus handlers of rich text boxes neither take focus nor change the
        /// selection; it is raised around item creation and outdenting.
        /// </summary>
        private bool IgnoreFocus = false;
        private string currentFindItem = "";
        private int currentRichTextFindIndex = -1;
        private ArrayList arrCurrentRichTextIndexes = new ArrayList();
        private bool foundItem = false;
        private TreeViewItem foundTreeItem = null;
        private bool foundRichTextWord = false;

        /// <summary>
        /// Decides how saving and closing behave: NO_PROMPT_SAVE has a file path and saves in
        /// place, PROMPT_SAVE_AS must ask for a file name, and NO_PROMPT is a fresh document that
        /// closes without asking.
        /// </summary>
        private enum DOCUMENT_STATE
        {
            PROMPT_SAVE_AS,
            NO_PROMPT_SAVE,
            NO_PROMPT
        }

        /// <summary>
        /// Hooks the startup-file load to Loaded, attaches the default shortcut keys to the shared
        /// commands and puts initial focus on the outline tree.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Deferred to Loaded so that the startup file is read after the window and its tree
            // have been built.
            Loaded += new RoutedEventHandler(MainApp_Loaded);

            // customize keys
            KeyGesture DefaultKeyEdit = new KeyGesture(Key.F2, ModifierKeys.None);
            KeyGesture DefaultKeyAdd = new KeyGesture(Key.A, ModifierKeys.Alt);
            KeyGesture DefaultKeyAddSub = new KeyGesture(Key.S, ModifierKeys.Alt);
            KeyGesture DefaultKeyOpen = new KeyGesture(Key.O, ModifierKeys.Control);
            KeyGesture DefaultKeySave = new KeyGesture(Key.S, ModifierKeys.Control);
            KeyGesture DefaultKeyUp = new KeyGesture(Key.Up, ModifierKeys.Alt);
            KeyGesture DefaultKeyDown = new KeyGesture(Key.Down, ModifierKeys.Alt);
            KeyGesture DefaultKeyLeft = new KeyGesture(Key.Left, ModifierKeys.Alt);
            KeyGesture DefaultKeyRight = new KeyGesture(Key.Right, ModifierKeys.Alt);

            // Add customized gesture to the command input gestures
            EditRoutedCommand.InputGestures.Add(DefaultKeyEdit);
            AddRoutedCommand.InputGestures.Add(DefaultKeyAdd);
            AddSubRoutedCommand.InputGestures.Add(DefaultKeyAddSub);
            OpenRoutedCommand.InputGestures.Add(DefaultKeyOpen);
            SaveRoutedCommand.InputGestures.Add(DefaultKeySave);
            UpRoutedCommand.InputGestures.Add(DefaultKeyUp);
            DownRoutedCommand.InputGestures.Add(DefaultKeyDown);
            LeftRoutedCommand.InputGestures.Add(DefaultKeyLeft);
            RightRoutedCommand.InputGestures.Add(DefaultKeyRight);

            MainTree.Focus();

            
        }

        /// <summary>
        /// Opens the file named by the application's StartupFile property, if there is one. A
        /// missing file only shows a message and leaves the window empty. Otherwise the title and
        /// path are set before parsing, and a failed parse leaves the document in PROMPT_SAVE_AS,
        /// so the next save asks for a new name.
        /// </summary>
        private void MainApp_Loaded(object sender, RoutedEventArgs e)
        {
            if (Application.Current.Properties["StartupFile"] != null)
            {
                string openFile = Application.Current.Properties["StartupFile"].ToString();
                if (System.IO.File.Exists(openFile) == false)
                {
                    MessageBox.Show("The file: " + openFile + " does not exist.");
                    return;
                }

                Current_Open_File = openFile;
                this.Title = "Ume Outliner - " + openFile;
                MainTree.Items.Clear();
                Marked = false;
                DocumentState = OpenTree(openFile) ? DOCUMENT_STATE.NO_PROMPT_SAVE : DOCUMENT_STATE.PROMPT_SAVE_AS;
            }
        }
        
        /// <summary>
        /// Alt+Up moves the selected item up, but only when the Move Up menu entry is enabled, so
        /// the shortcut follows the same position rules that ToggleMenuStates applies to the menu.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        public void ExecutedCustomUpCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (MenuMoveItemUp.IsEnabled == true)
            {
                MoveItemUp_Click(sender, e);
            }
        }

        /// <summary>
        /// Alt+Down is gated by the Move Down menu entry in the same way.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        public void ExecutedCustomDownCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (MenuMoveItemDown.IsEnabled == true)
            {
                MoveItemDown_Click(sender, e);
            }
        }

        /// <summary>
        /// Alt+Right indents, gated by the Indent menu entry, which ToggleMenuStates enables only
        /// when a previous sibling item exists.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        public void ExecutedCustomRightCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (MenuIndent.IsEnabled == true)
            {
                IndentItem_Click(sender, e);
            }
        }

        /// <summary>
        /// Alt+Left outdents, gated by the Outdent menu entry, which ToggleMenuStates enables only
        /// for items nested under another item.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        public void ExecutedCustomLeftCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (MenuOutdent.IsEnabled == true)
            {
                OutdentItem_Click(sender, e);
            }
        }

        /// <summary>
        /// Ctrl+O runs the same open flow as the menu, including the save prompt for unsaved
        /// changes.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        public void ExecutedCustomOpenCommand(object sender, ExecutedRoutedEventArgs e)
        {
            Open_Click(sender, e);
        }

        /// <summary>
        /// Ctrl+S saves in place when a file path is known and otherwise falls through to Save As.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        public void ExecutedCustomSaveCommand(object sender, ExecutedRoutedEventArgs e)
        {
            Save_Click(sender, e);
        }


        /// <summary>
        /// Alt+A adds a root item without any gate, since a root item can always be added, and then
        /// refreshes the menu states for the new selection.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        public void ExecutedCustomAddCommand(object sender, ExecutedRoutedEventArgs e)
        {
            AddRootItem_Click(sender, e);
            ToggleMenuStates();
        }

        /// <summary>
        /// Alt+S adds a child under the selected item, gated by the Add Child menu entry, which
        /// ResetMenus turns off when the tree is emptied.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        public void ExecutedCustomAddSubCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (MenuAddChild.IsEnabled == true)
            {
                AddChildItem_Click(sender, e);
            }
        }

        /// <summary>
        /// F2 opens the title editor, gated by the Edit Title menu entry.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        public void ExecutedCustomEditCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (MenuEditTitle.IsEnabled == true)
            {
                EditTitle_Click(sender, e);
            }
        }

        /// <summary>
        /// Allows the shortcuts only when the event source is a WPF Control; any other source,
        /// including none, disables them.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        public void CanExecuteCustomCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            Control target = e.Source as Control;
            if (target == null)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = true;
        }

        /// <summary>
        /// Wired to each item's PreviewMouseDown in CreateNewItem. Only when the routed event's
        /// source is a TreeViewItem is that item selected and its content box focused; other
        /// sources pass through unchanged. Leaving Handled false lets the normal mouse handling
        /// continue.
        /// </summary>
        private void TreeView_MouseLeftButtonUp(object sender, RoutedEventArgs e)
        {
            TreeViewItem foundItem = e.Source as TreeViewItem;
            if (foundItem != null)
            {
                foundItem.IsSelected = true;
                FocusRichContent(foundItem);
            }

            e.Handled = false;
        }

        #region Helpers

        /// <summary>
        /// Reports whether the item's parent holds more than one entry. For a root item it counts
        /// the tree's items; for a nested item it counts the parent's Items, which also include the
        /// parent's own StackPanel at index 0.
        /// </summary>
        private bool HasSiblings(TreeViewItem item)
        {
            DependencyObject parent = item.Parent;

            if (parent is TreeView)
            {
                if (MainTree.Items.Count > 1)
                {
                    return true;
                }
            }
            else if (parent is TreeViewItem)
            {
                TreeViewItem ParentItem = parent as TreeViewItem;
                if (ParentItem.Items.Count > 1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds an item with the given title and fills its rich text box from an RTF string; used
        /// when loading files. The string is turned into UTF-8 bytes and loaded over the whole
        /// document range, replacing the box's initial empty content. Any exception raised here
        /// reaches OpenTree's catch.
        /// </summary>
        private TreeViewItem CreateNewItem(string title, string rtf)
        {
            TreeViewItem newItem = CreateNewItem();
            newItem.Header = title;
            RichTextBox newContent = SelectRichContent(newItem);

            if (newContent != null)
            {
                // load parsed RTF data to RichTextbox here....
                byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(rtf);
                MemoryStream memStream = new System.IO.MemoryStream(byteArray);
                TextRange rtfRange = new TextRange(newContent.Document.ContentStart, newContent.Document.ContentEnd);
                rtfRange.Load(memStream, DataFormats.Rtf);
            }

            return newItem;
        }

        /// <summary>
        /// Builds the standard outline item: a TreeViewItem whose Items[0] is a vertical StackPanel
        /// holding one RichTextBox, with child items added after it. SelectRichContent, the move
        /// and indent handlers, and the save and print walks all depend on this layout. The box is
        /// registered by name in MainTree's name scope, and WPF name scopes reject a name that is
        /// already registered, so the counter must keep rising.
        /// </summary>
        private TreeViewItem CreateNewItem()
        {
            TreeViewItem newItem = new TreeViewItem();
            RichTextBox newContent = new RichTextBox();
            StackPanel itemPanel = new StackPanel();

            itemPanel.Orientation = Orientation.Vertical;

            newContent.Width = 700;
            newContent.FontSize = 12;
            // Selecting on preview mouse down lets a click anywhere on the item select it and
            // focus its content.
            newItem.PreviewMouseDown += new MouseButtonEventHandler(TreeView_MouseLeftButtonUp);
            newItem.FontSize = 16;

            // Every key press in the box marks the document dirty, and clicks record which box is
            // current.
            newContent.PreviewKeyDown += new KeyEventHandler(rtb_PreviewKeyDown);
            newContent.AcceptsReturn = true;
            newContent.PreviewMouseDown += new MouseButtonEventHandler(rtb_PreviewMouseDown);

            newContent.Name = "rtbox" + rtboxIndex;
            newItem.Name = "Item_" + rtboxIndex;

            // IsDocumentEnabled lets embedded content such as hyperlinks respond to the user
            // inside the box.
            newContent.IsDocumentEnabled = true;
            newContent.Focusable = true;
            newContent.IsEnabled = true;

            newItem.Focusable = true;
            newItem.IsEnabled = true;
            newItem.Header = "Untitled " + rtboxIndex;

            // Gaining focus selects the owning item, and selection changes update the formatting
            // toggle buttons.
            newContent.GotFocus += new RoutedEventHandler(RichTextBox_Focus_Event);
            newContent.LostFocus += new RoutedEventHandler(RichTextBox_LostFocus_Event);
            newContent.SelectionChanged += new RoutedEventHandler(RichTextBox_Selection_Event);


            // Incremented only after both names and the default title are built, so an item, its
            // box and its title share one number, for example Item_3, rtbox3 and Untitled 3.
            rtboxIndex++;
            MainTree.RegisterName(newContent.Name, newContent);

            itemPanel.Children.Add(newContent);
            // The panel must be the first entry in Items; child items are only ever placed after
            // it.
            newItem.Items.Add(itemPanel);

            return newItem;
        }

        /// <summary>
        /// Mirrors the formatting of the current selection onto the check states of the bold,
        /// strikethrough, italic and underline entries in the menu and toolbar. GetPropertyValue
        /// returns DependencyProperty.UnsetValue when the selection mixes values, so bold is
        /// updated only when the weight is uniform. The other three are compared directly and fall
        /// back to unchecked when they do not match.
        /// </summary>
        private void RichTextBox_Selection_Event(object sender, RoutedEventArgs e)
        {
            RichTextBox rtbox = sender as RichTextBox;
            TextRange rangeOfText = new TextRange(rtbox.Selection.Start, rtbox.Selection.End);

            if (!rtbox.Selection.GetPropertyValue(RichTextBox.FontWeightProperty).Equals(DependencyProperty.UnsetValue))
            {
                ToggleBold.IsChecked = ((FontWeight)rtbox.Selection.GetPropertyValue(FontWeightProperty) == FontWeights.Bold);
                MenuBold.IsChecked = ((FontWeight)rtbox.Selection.GetPropertyValue(FontWeightProperty) == FontWeights.Bold);
            }


            if (rangeOfText.GetPropertyValue(Inline.TextDecorationsProperty) == TextDecorations.Strikethrough)
            {
                MenuStrikeThrough.IsChecked = true;
                ToolBarStrike.IsChecked = true;
            }
            else
            {
                MenuStrikeThrough.IsChecked = false;
                ToolBarStrike.IsChecked = false;
            }

            // Font style is compared by its string form, so only an exact Italic value checks the
            // italic toggles.
            if (rangeOfText.GetPropertyValue(FontStyleProperty).ToString() == "Italic")
            {
                MenuItalic.IsChecked = true;
                ToolBarItalic.IsChecked = true;
            }
            else
            {
                MenuItalic.IsChecked = false;
                ToolBarItalic.IsChecked = false;
            }

            if (rangeOfText.GetPropertyValue(Inline.TextDecorationsProperty) == TextDecorations.Underline)
            {
                MenuUnderline.IsChecked = true;
                ToolBarUnderline.IsChecked = true;
            }
            else
            {
                MenuUnderline.IsChecked = false;
                ToolBarUnderline.IsChecked = false;
            }

            // Any selection inside a box makes the font and strikethrough commands available.
            MenuFont.IsEnabled = true;
            MenuStrikeThrough.IsEnabled = true;
            e.Handled = false;
        }

        /// <summary>
        /// Focuses the box that raised the event, except while IgnoreFocus suppresses focus
        /// changes.
        /// </summary>
        private void RichTextBox_Load_Event(object sender, RoutedEventArgs e)
        {
            RichTextBox rtbox = sender as RichTextBox;

            if (IgnoreFocus == false)
            {
                rtbox.Focus();
            }
            
            e.Handled = false;
        }

        /// <summary>
        /// Disables and immediately re-enables the box, so it ends up enabled, then marks LostFocus
        /// as handled so that ancestors do not receive it.
        /// </summary>
        private void RichTextBox_LostFocus_Event(object sender, RoutedEventArgs e)
        {
            RichTextBox rtbox = sender as RichTextBox;
            rtbox.IsEnabled = false;
            rtbox.IsEnabled = true;
            e.Handled = true;
        }

        /// <summary>
        /// When a box gains focus, walks up the fixed parent chain (RichTextBox, then StackPanel,
        /// then TreeViewItem) to select the owning item and refresh the menus. The cast to
        /// StackPanel assumes the layout from CreateNewItem. While IgnoreFocus is true nothing
        /// changes, which keeps AddRootItem and OutdentItem from reselecting while items are being
        /// created or moved.
        /// </summary>
        private void RichTextBox_Focus_Event(object sender, RoutedEventArgs e)
        {
            RichTextBox rtbox = sender as RichTextBox;
            DependencyObject parent = rtbox.Parent;

            StackPanel sp = parent as StackPanel;
            DependencyObject parentOfStackPanel = sp.Parent;

            if (parentOfStackPanel != null)
            {
                TreeViewItem parentTreeViewItem = parentOfStackPanel as TreeViewItem;
                if (parentTreeViewItem != null)
                    if (IgnoreFocus == false)
                    {
                        rtbox.Focus();
                        parentTreeViewItem.IsSelected = true;
                        ToggleMenuStates();
                    }
            }
            e.Handled = false;
        }
        #endregion Helpers

        #region Toggling
        /// <summary>
        /// Disables every command that needs a selected item; used when the tree becomes empty or a
        /// new document starts.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#")]
        private void ResetMenus()
        {
            ToolBarAddSubItem.IsEnabled = false;
            ToolBarFont.IsEnabled = false;
            ToolBarImage.IsEnabled = false;
            ToolBarLink.IsEnabled = false;
            ToolBarDelete.IsEnabled = false;
            ToolBarStrike.IsEnabled = false;
            ToolBarEditTitle.IsEnabled = false;
            ToolBarDown.IsEnabled = false;

            MenuAddChild.IsEnabled = false;
            MenuFont.IsEnabled = false;
            MenuInsertImage.IsEnabled = false;
            MenuInsertLink.IsEnabled = false;
            MenuDelete.IsEnabled = false;
            MenuStrikeThrough.IsEnabled = false;
            MenuEditTitle.IsEnabled = false;
            MenuClone.IsEnabled = false;
            MenuSplit.IsEnabled = false;
            MenuMoveItemDown.IsEnabled = false;
        }

        /// <summary>
        /// Recomputes which commands apply to the selected item from its position among its
        /// siblings, and requires that an item is selected. For a root item the index into
        /// MainTree.Items is used directly. Under a parent, index 0 is the parent's StackPanel, so
        /// the first child sits at 1. Example: for parent Items [panel, A, B, C], A at 1 can
        /// neither move up nor indent, B at 2 can do both, and C at 3 cannot move down because 3 is
        /// not less than 4 - 1.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#")]
        private void ToggleMenuStates()
        {
            TreeViewItem selectedItemFromTree = (TreeViewItem)MainTree.SelectedItem;
            DependencyObject parent = selectedItemFromTree.Parent;
            int index = 0;
            int maxCount = 0;

            // Root items have no parent item to outdent into.
            if (parent is TreeView)
            {
                TreeView parentItem = parent as TreeView;
                index = parentItem.Items.IndexOf(selectedItemFromTree);
                maxCount = parentItem.Items.Count;
                ToolBarOutdent.IsEnabled = false;
                MenuOutdent.IsEnabled = false;

                // The first root item has no previous sibling to move above or to indent under.
                if (index <= 0)
                {
                    MenuMoveItemUp.IsEnabled = false;
                    ToolBarUp.IsEnabled = false;
                    ToolBarIndent.IsEnabled = false;
                    MenuIndent.IsEnabled = false;
                }
                else
                {
                    MenuMoveItemUp.IsEnabled = true;
                    ToolBarUp.IsEnabled = true;
                    ToolBarIndent.IsEnabled = true;
                    MenuIndent.IsEnabled = true;
                }

                // Any root item can receive a child.
                if (maxCount > 0)
                {
                    ToolBarAddSubItem.IsEnabled = true;
                    MenuAddChild.IsEnabled = true;
                }
            }
            else if (parent is TreeViewItem)
            {
                TreeViewItem parentTreeViewItem = parent as TreeViewItem;
                index = parentTreeViewItem.Items.IndexOf(selectedItemFromTree);
                maxCount = parentTreeViewItem.Items.Count;

                ToolBarOutdent.IsEnabled = true;
                MenuOutdent.IsEnabled = true;

                // Index 1 is the first child, directly after the parent's panel.
                if (index <= 1)
                {
                    MenuMoveItemUp.IsEnabled = false;
                    ToolBarUp.IsEnabled = false;
                    ToolBarIndent.IsEnabled = false;
                    MenuIndent.IsEnabled = false;
                }
                else
                {
                    MenuMoveItemUp.IsEnabled = true;
                    ToolBarUp.IsEnabled = true;
                    ToolBarIndent.IsEnabled = true;
                    MenuIndent.IsEnabled = true;
                }
            }

            // Shared by both branches: moving down is possible while a later sibling exists. For a
            // root item at index 0 of 3, 0 < 2 enables it; at index 2 it does not.
            if (index < maxCount - 1)
            {
                MenuMoveItemDown.IsEnabled = true;
                ToolBarDown.IsEnabled = true;
            }
            else
            {
                MenuMoveItemDown.IsEnabled = false;
                ToolBarDown.IsEnabled = false;
            }

            // Commands that only need some item to be selected are turned on unconditionally.
            MenuInsertImage.IsEnabled = true;
            MenuInsertLink.IsEnabled = true;
            MenuEditTitle.IsEnabled = true;

            ToolBarLink.IsEnabled = true;
            ToolBarFont.IsEnabled = true;
            ToolBarStrike.IsEnabled = true;
            ToolBarEditTitle.IsEnabled = true;
            ToolBarImage.IsEnabled = true;
            ToolBarDelete.IsEnabled = true;
            // Finally applies MenuState to the clone, delete, title, split and link commands.
            toggleMenuItems();
        }
        #endregion Toggling

        #region Menu Actions

        /// <summary>
        /// Asks for confirmation, then removes the selected item, together with its content and all
        /// nested children, from whichever collection holds it. When the last root item goes, the
        /// item commands are turned off. Requires a selected item.
        /// </summary>
        private void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem selectedItemFromTree = (TreeViewItem)MainTree.SelectedItem;

            string messageBoxText = "The following item will be permanently deleted: " + selectedItemFromTree.Header + ".\nDelete this item?";
            string caption = "Ume Outliner";
            MessageBoxImage icon = MessageBoxImage.Exclamation;
            MessageBoxButton YesNoButton = MessageBoxButton.YesNo;

            MessageBoxResult confirmation = MessageBox.Show(messageBoxText, caption, YesNoButton, icon);

            switch (confirmation) 
            {
            case MessageBoxResult.Yes:
                {
                    if (selectedItemFromTree.Parent is TreeViewItem)
                    {
                        TreeViewItem parentItem = selectedItemFromTree.Parent as TreeViewItem;
                        parentItem.Items.Remove(selectedItemFromTree);
                    }
                    else if (selectedItemFromTree.Parent is TreeView)
                    {
                        MainTree.Items.Remove(selectedItemFromTree);
                    }

                    if (MainTree.Items.Count <= 0)
                    {
                        ResetMenus(); 
                    }

                    UpdateDirtyState();

                    break;
                }
                
            case MessageBoxResult.No:
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Shows the title dialog owned by this window, pre-filled with the current header and with
        /// the caret at the end of the text. The header changes and the document is marked dirty
        /// only when the dialog returns true.
        /// </summary>
        private void EditTitle_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem selectedItemFromTree = (TreeViewItem)MainTree.SelectedItem;
            TitleWindow tw = new TitleWindow();
            tw.Owner = this;
            tw.TitleText.Text = selectedItemFromTree.Header.ToString();
            tw.TitleText.SelectionStart = tw.TitleText.Text.Length;
            tw.ShowDialog();
            
            if(tw.DialogResult == true)
            {
                selectedItemFromTree.Header = tw.TitleText.Text;
                UpdateDirtyState();
            }

        }

        /// <summary>
        /// Appends a new item after the selected item's existing children, so it becomes the last
        /// child, then selects it, queues focus on its text box and refreshes the menus.
        /// </summary>
        private void AddChildItem_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem selectedItemFromTree = (TreeViewItem)MainTree.SelectedItem;
            TreeViewItem newItem = CreateNewItem();
            selectedItemFromTree.Items.Add(newItem);

            newItem.IsExpanded = true;
            newItem.IsSelected = true;
            FocusRichContent(newItem);
            ToggleMenuStates();
            UpdateDirtyState();
        }

        /// <summary>
        /// Asks for link text in a dialog. On confirmation it creates a hyperlink whose displayed
        /// text and target are the same string, inserted at the nearest insertion position after
        /// the caret in the selected item's box. RequestNavigate is wired to Link_Navigate_Click so
        /// that clicking the link opens the address.
        /// </summary>
        private void InsertLink_Click(object sender, RoutedEventArgs e)
        {
            InsertLinkWindow linkWindow = new InsertLinkWindow();

            TreeViewItem selectedItemFromTree = (TreeViewItem)MainTree.SelectedItem;
            RichTextBox contentBox = SelectRichContent(selectedItemFromTree);

            linkWindow.Owner = this;
            linkWindow.ShowDialog();

            if(linkWindow.DialogResult == true)
            {
                string linkText = linkWindow.LinkText.Text;

                Run r = new Run(linkText);
                TextPointer curInsert = contentBox.CaretPosition.GetInsertionPosition(LogicalDirection.Forward);

                Hyperlink hyp = new Hyperlink(r, curInsert);
                hyp.NavigateUri = new Uri(linkText);
                hyp.RequestNavigate += new RequestNavigateEventHandler(Link_Navigate_Click);

                // Clearing MarkDirty first makes UpdateDirtyState run its body again; the Marked
                // flag still keeps the title from getting a second asterisk. The same pair of
                // lines recurs in the move, indent and outdent handlers.
                MarkDirty = false;
                UpdateDirtyState();
            }
        }

        /// <summary>
        /// Passes the link's absolute URI to Process.Start as the thing to start.
        /// </summary>
        private void Link_Navigate_Click(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
        }

        /// <summary>
        /// True when the tree has more than one root item.
        /// </summary>
        private bool HasMultipleItems()
        {
            if(MainTree.Items.Count > 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Appends a new root item at the end of the tree, selects it and focuses its text box;
        /// IgnoreFocus is raised only while the item is being built. A document that has no file
        /// yet moves to PROMPT_SAVE_AS, so saving or closing will ask for a name; one already tied
        /// to a file stays NO_PROMPT_SAVE.
        /// </summary>
        private void AddRootItem_Click(object sender, RoutedEventArgs e)
        {
            IgnoreFocus = true;
            TreeViewItem newItem = CreateNewItem();
            IgnoreFocus = false;

            newItem.IsExpanded = true;
            newItem.IsSelected = true;
            newItem.Focus();

            MainTree.Items.Add(newItem);
            RichTextBox newContent = SelectRichContent(newItem);
            // UpdateLayout lays out the newly added box before Focus is requested.
            newContent.UpdateLayout();
            newContent.Focus();

            MenuState = false;

            if (DocumentState != DOCUMENT_STATE.NO_PROMPT_SAVE)
            {
                this.DocumentState = DOCUMENT_STATE.PROMPT_SAVE_AS;
            }

            toggleMenuItems();
            ToggleMenuStates();
            UpdateDirtyState();
        }

        /// <summary>
        /// Sets clone, delete, edit title, split and insert link from MenuState: enabled when it is
        /// false and disabled when it is true.
        /// </summary>
        private void toggleMenuItems()
        {
            bool isEnabled = false;

            if (MenuState == false)
            {
                isEnabled = true;
            }

            MenuClone.IsEnabled = isEnabled;
            MenuDelete.IsEnabled = isEnabled;
            MenuEditTitle.IsEnabled = isEnabled;
            MenuSplit.IsEnabled = isEnabled;
            MenuInsertLink.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Records the clicked box as current, gives it focus and enables the commands for adding a
        /// child, deleting and editing the title. Handled stays false so the box still processes
        /// the click.
        /// </summary>
        private void rtb_PreviewMouseDown(object sender, RoutedEventArgs e)
        {
            RichTextBox rtbox = (RichTextBox)sender;

            currentRichTextBox = rtbox.Name;
            rtbox.Focus();

            MenuAddChild.IsEnabled = true;
            ToolBarAddSubItem.IsEnabled = true;
            ToolBarDelete.IsEnabled = true;
            ToolBarEditTitle.IsEnabled = true;
            MenuEditTitle.IsEnabled = true;

            e.Handled = false;
        }

        /// <summary>
        /// Records that the document has unsaved changes. The whole body runs only while MarkDirty
        /// is false, and the asterisk is appended only while Marked is false. Example: the title
        /// Ume Outliner - a.ume becomes Ume Outliner - a.ume* on the first edit and stays that way
        /// until a save or open clears both flags and rewrites the title.
        /// </summary>
        private void UpdateDirtyState()
        {
            if (MarkDirty == false)
            {
                if (Marked == false)
                {
                    Title += "*";
                    Marked = true;
                }

                MarkDirty = true;
            }
        }

        /// <summary>
        /// Any key, including navigation keys, counts as an edit.
        /// </summary>
        private void rtb_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            UpdateDirtyState();
            e.Handled = false;
        }

        private void DebugItem_Click(object sender, RoutedEventArgs e)
        {
            
        }


        /// <summary>
        /// Finds an item's content box through the CreateNewItem layout: Items[0] must be the
        /// StackPanel, whose first visual child is the RichTextBox. Returns null when Items[0] is
        /// something else; the item must have at least one entry in Items.
        /// </summary>
        private RichTextBox SelectRichContent(TreeViewItem item)
        {
            StackPanel sp = item.Items[0] as StackPanel;
            if (sp != null)
            {
                DependencyObject thisItem = VisualTreeHelper.GetChild(sp, 0);
                RichTextBox rt = thisItem as RichTextBox;
                return rt;
            }

            return null;
        }

        /// <summary>
        /// Lays out the item's box immediately but queues the Focus call on the dispatcher, so it
        /// runs after the current event handler returns rather than during it.
        /// </summary>
        private void FocusRichContent(TreeViewItem item)
        {
            RichTextBox rt = SelectRichContent(item);
            rt.UpdateLayout();

            Dispatcher.BeginInvoke
              (new Action(delegate()
              {
                  rt.Focusable = true;
                  rt.Focus();
              }));
        }

        /// <summary>
        /// Finds the nearest TreeViewItem above an item in the visual tree.
        /// </summary>
        /// <param name="item">The item whose ancestors are searched.</param>
        /// <returns>Returns null if we reach the top level without finding the specified type.</returns>
        private static TreeViewItem GetParentTreeViewItem(DependencyObject item)
        {
            if (item != null)
            {
                // Climbs one visual parent at a time. GetParent returns null at the root of the
                // visual tree, and the next call then returns null.
                DependencyObject parent = VisualTreeHelper.GetParent(item);
                // First check to see if parent is what we were looking for.
                return (parent as TreeViewItem) ?? GetParentTreeViewItem(parent);
            }

            return null;
        }

        /// <summary>
        /// Moves a nested item out one level, so it becomes the sibling directly after its former
        /// parent and keeps its own children. Example: for root items [A, B] with the selected item
        /// under A, A is at 0, so the item is inserted at 1, between A and B. Under a nested parent
        /// the same index + 1 rule applies in the grandparent's Items, where the panel at 0 does
        /// not disturb it. Root items are left unchanged, and the menus are refreshed in every
        /// case.
        /// </summary>
        private void OutdentItem_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem selectedItemFromTree = (TreeViewItem)MainTree.SelectedItem;

            if (selectedItemFromTree.Parent is TreeViewItem)
            {

                DependencyObject parent = selectedItemFromTree.Parent;
                TreeViewItem parentItem = parent as TreeViewItem;

                if (parentItem != null)
                {
                    DependencyObject parentOfItem = parentItem.Parent;

                    // if root...
                    if (parentOfItem is TreeView)
                    {
                        // Focus handlers are suppressed while the item is detached and then
                        // reinserted at root level.
                        IgnoreFocus = true;
                        TreeView TreeParentItem = parentOfItem as TreeView;
                        int index = TreeParentItem.Items.IndexOf(parentItem);
                        parentItem.Items.Remove(selectedItemFromTree);

                        MainTree.Items.Insert(index + 1, selectedItemFromTree);
                        selectedItemFromTree.IsSelected = true;
                        IgnoreFocus = false;

                        MarkDirty = false;
                        UpdateDirtyState();

                    }
                    else if (parentOfItem is TreeViewItem)
                    {

                        TreeViewItem TreeViewParentItem = parentOfItem as TreeViewItem;
                        int index = TreeViewParentItem.Items.IndexOf(parentItem);
                        parentItem.Items.Remove(selectedItemFromTree);

                        TreeViewParentItem.Items.Insert(index + 1, selectedItemFromTree);
                        selectedItemFromTree.IsSelected = true;

                        MarkDirty = false;
                        UpdateDirtyState();
                    }
                }
            }

            ToggleMenuStates();
        }

        /// <summary>
        /// Makes the selected item the first child of its previous sibling, inserting it at index
        /// 1, directly after that sibling's panel. For root items the previous sibling is at index
        /// - 1 of MainTree.Items. Under a parent the computed index must be above 0, because index
        /// 0 is the parent's panel rather than an item: selected at 2 gives 1, a valid sibling,
        /// while selected at 1 gives 0 and nothing happens.
        /// </summary>
        private void IndentItem_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem selectedItemFromTree = (TreeViewItem)MainTree.SelectedItem;

            if (selectedItemFromTree.Parent is TreeView)
            {
                int index = MainTree.Items.IndexOf(selectedItemFromTree) - 1;
                if (index >= 0)
                {
                    TreeViewItem parentItem = (TreeViewItem)MainTree.Items[index];

                    MainTree.Items.Remove(selectedItemFromTree);
                    parentItem.Items.Insert(1, selectedItemFromTree);

                    selectedItemFromTree.Focus();
                    selectedItemFromTree.IsSelected = true;
                    FocusRichContent(selectedItemFromTree);
                    MarkDirty = false;
                    UpdateDirtyState();
                }
            }
            else if (selectedItemFromTree.Parent is TreeViewItem)
            {

                DependencyObject parent = selectedItemFromTree.Parent;
                TreeViewItem parentItem = parent as TreeViewItem;

                if (parentItem != null)
                {
                    int index = parentItem.Items.IndexOf(selectedItemFromTree) - 1;

                    if (index > 0)
                    {
                        TreeViewItem newParent = (TreeViewItem)parentItem.Items[index];
                        parentItem.Items.Remove(selectedItemFromTree);

                        newParent.Items.Insert(1, selectedItemFromTree);
                        selectedItemFromTree.IsSelected = true;
                        FocusRichContent(selectedItemFromTree);
                        MarkDirty = false;
                        UpdateDirtyState();
                    }
                }
            }

            ToggleMenuStates();
        }

        /// <summary>
        /// Moves the selected item one position later in the same collection by removing it and
        /// reinserting it. Example: at index 1 of 4 entries, 1 &lt; 3, so after removal it is
        /// inserted at 2. The last entry stays in place.
        /// </summary>
        private void MoveItemDown_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem selectedItemFromTree = (TreeViewItem)MainTree.SelectedItem;

            if (selectedItemFromTree.Parent is TreeView)
            {
                int index = MainTree.Items.IndexOf(selectedItemFromTree);

                if (index < MainTree.Items.Count - 1)
                {
                    MainTree.Items.Remove(selectedItemFromTree);
                    MainTree.Items.Insert(index + 1, selectedItemFromTree);
                    selectedItemFromTree.IsSelected = true;
                    MarkDirty = false;
                    UpdateDirtyState();
                }
            }
            else if (selectedItemFromTree.Parent is TreeViewItem)
            {

                DependencyObject parent = selectedItemFromTree.Parent;
                TreeViewItem parentItem = parent as TreeViewItem;

                if (parentItem != null)
                {
                    int index = parentItem.Items.IndexOf(selectedItemFromTree);

                    if (index < parentItem.Items.Count - 1)
                    {

                        parentItem.Items.Remove(selectedItemFromTree);
                        parentItem.Items.Insert(index + 1, selectedItemFromTree);
                        selectedItemFromTree.IsSelected = true;

                        MarkDirty = false;
                        UpdateDirtyState();
                    }
                }
            }
            ToggleMenuStates();
        }

        /// <summary>
        /// Removes the selected item and reinserts it one position earlier in the same collection.
        /// For root items the target index must be at least 0, so the first root item stays put.
        /// The Alt+Up shortcut reaches this method only after ToggleMenuStates has enabled Move Up.
        /// </summary>
        private void MoveItemUp_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem selectedItemFromTree = (TreeViewItem)MainTree.SelectedItem;

            if (selectedItemFromTree.Parent is TreeView)
            {
                int index = MainTree.Items.IndexOf(selectedItemFromTree) - 1;

                if (index >= 0)
                {
                    MainTree.Items.Remove(selectedItemFromTree);
                    MainTree.Items.Insert(index, selectedItemFromTree);

                    selectedItemFromTree.Focus();
                    selectedItemFromTree.IsSelected = true;
                    SelectRichContent(selectedItemFromTree);
                    MarkDirty = false;
                    UpdateDirtyState();
                }
            }
            else if (selectedItemFromTree.Parent is TreeViewItem)
            {
                DependencyObject parent = selectedItemFromTree.Parent;
                TreeViewItem parentItem = parent as TreeViewItem;

                if (parentItem != null)
                {
                    int index = parentItem.Items.IndexOf(selectedItemFromTree) - 1;

                    if (index >= 0)
                    {
                        parentItem.Items.Remove(selectedItemFromTree);
                        parentItem.Items.Insert(index, selectedItemFromTree);
                        selectedItemFromTree.IsSelected = true;
                        MarkDirty = false;
                        UpdateDirtyState();
                    }
                }
            }

            ToggleMenuStates();
        }

        /// <summary>
        /// Opens the font chooser on the selected item's box, passing the box itself. The document
        /// is marked dirty only when the chooser returns true.
        /// </summary>
        private void FontItem_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem selectedItemFromTree = (TreeViewItem)MainTree.SelectedItem;
            RichTextBox richContent = SelectRichContent(selectedItemFromTree);

            FontChooser cw = new FontChooser(richContent);
            cw.Owner = this;
            cw.ShowDialog();

            if (cw.DialogResult == true)
            {
                UpdateDirtyState();
            }
        }

        /// <summary>
        /// Writes straight to Current_Open_File when the document is tied to a file, then resets
        /// the title and both dirty flags. Otherwise it delegates to Save As, which asks for a
        /// name.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (DocumentState == DOCUMENT_STATE.NO_PROMPT_SAVE)
            {
                SaveTree(Current_Open_File);
                this.Title = "Ume Outliner " + Current_Open_File;
                MarkDirty = false;
                Marked = false;
                return;
            }

            SaveAs_Click(sender, e);
        }

        /// <summary>
        /// Asks for a .ume path. Only if the user confirms does it save there, remember the path,
        /// switch to NO_PROMPT_SAVE and clear the dirty flags. Cancelling leaves every field
        /// unchanged, which is how callers detect it: they check whether DocumentState became
        /// NO_PROMPT_SAVE.
        /// </summary>
        private void SaveAsDialog()
        {
            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.DefaultExt = ".ume"; 
            dlg.Filter = "Ume documents (.ume)|*.ume"; 

            bool? result = dlg.ShowDialog();

            
            if (result == true)
            {
                string filename = dlg.FileName;
                Current_Open_File = filename;
                SaveTree(filename);
                this.Title = "Ume Outliner - " + filename;
                DocumentState = DOCUMENT_STATE.NO_PROMPT_SAVE;
                MarkDirty = false;
                Marked = false;
            }
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            SaveAsDialog();
        }

        /// <summary>
        /// Serialises the box's whole document as RTF into memory and decodes the bytes with the
        /// system default encoding; cloning uses the result.
        /// </summary>
        private string GetRichtextContentXML(RichTextBox rtbox)
        {
            TextRange rt = new TextRange(rtbox.Document.ContentStart, rtbox.Document.ContentEnd);
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            rt.Save(stream, DataFormats.Rtf);
            string rtText = System.Text.Encoding.Default.GetString(stream.ToArray());
            return rtText;
        }

        /// <summary>
        /// Performs the same RTF serialisation as GetRichtextContentXML; used by the save walk.
        /// </summary>
        private string GetRichtextContent(RichTextBox rtbox)
        {
            TextRange rt = new TextRange(rtbox.Document.ContentStart, rtbox.Document.ContentEnd);
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            rt.Save(stream, DataFormats.Rtf);
            string rtText = System.Text.Encoding.Default.GetString(stream.ToArray());
            return rtText;
        }

        /// <summary>
        /// When there are unsaved changes, offers to save first: Yes saves in place or through Save
        /// As, No discards the changes, and Cancel aborts. A cancelled Save As also aborts,
        /// detected by DocumentState not becoming NO_PROMPT_SAVE. Then a .ume file is chosen, the
        /// tree is cleared and the file is parsed; a parse failure leaves PROMPT_SAVE_AS, so the
        /// next save asks for a name.
        /// </summary>
        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (MarkDirty == true)
            {
                string messageBoxText = "Do you want to save changes?";
                string caption = "Ume Outliner";
                MessageBoxButton button = MessageBoxButton.YesNoCancel;
                MessageBoxImage icon = MessageBoxImage.Exclamation;
                MessageBoxResult confirmation = MessageBox.Show(messageBoxText, caption, button, icon);
                switch (confirmation)
                {
                    case MessageBoxResult.Yes:
                        {
                            if (DocumentState == DOCUMENT_STATE.NO_PROMPT_SAVE)
                            {
                                SaveTree(Current_Open_File);
                            }
                            else
                            {
                                SaveAs_Click(sender, e);

                                if (DocumentState != DOCUMENT_STATE.NO_PROMPT_SAVE)
                                {
                                    return;
                                }
                            }

                            break;
                        }
                    case MessageBoxResult.No:
                        {
                            break;
                        }
                    case MessageBoxResult.Cancel:
                        {
                            return;
                        }
                }

            }

            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".ume";
            dlg.Filter = "Ume documents (.ume)|*.ume";

            bool? result = dlg.ShowDialog();

            if (result == true)
            {
                string filename = dlg.FileName;
                Current_Open_File = filename;
                this.Title = "Ume Outliner - " + filename;
                // The old items are cleared before loading, so the new file's items do not mix
                // with the previous document.
                MainTree.Items.Clear();
                Marked = false;
                MarkDirty = false;
                DocumentState = OpenTree(filename) ? DOCUMENT_STATE.NO_PROMPT_SAVE : DOCUMENT_STATE.PROMPT_SAVE_AS;
            }


        }

        /// <summary>
        /// Parses the XML file and rebuilds the tree from each /UmeDocument/TreeViewItem element.
        /// An item is created only when both its TreeViewHeader and RichTextBox elements have a
        /// text node; otherwise the item and its nested items are skipped. Nested TreeViewItem
        /// elements are handed to WalkOpenTree. Any exception shows its message and returns false,
        /// leaving in the tree whatever was added before it.
        /// </summary>
        private bool OpenTree(string filename)
        {
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                // With no resolver set, references in the file to external resources such as a DTD
                // are not fetched.
                xmldoc.XmlResolver = null;
                xmldoc.Load(filename);

                XmlNodeList rootNodes = xmldoc.SelectNodes("/UmeDocument/TreeViewItem");

                foreach (XmlNode rootNode in rootNodes)
                {
                    XmlElement x = rootNode as XmlElement;
                    XmlNode treeHeaderNode = x.SelectSingleNode("TreeViewHeader/text()");
                    XmlNode richTextBoxNode = x.SelectSingleNode("RichTextBox/text()");

                    if (richTextBoxNode != null)
                    {
                        if (treeHeaderNode != null)
                        {
                            TreeViewItem temp = CreateNewItem(treeHeaderNode.Value, richTextBoxNode.Value);
                            temp.IsExpanded = true;
                            MainTree.Items.Add(temp);

                            XmlNodeList childItems = rootNode.SelectNodes("TreeViewItem");

                            if (childItems.Count > 0)
                            {
                                WalkOpenTree(childItems, temp);
                            }
                        }
                    }                    
                }

                // Selects and focuses the first root item so the user can start typing in it.
                if (MainTree.Items.Count > 0)
                {
                    TreeViewItem item = MainTree.Items[0] as TreeViewItem;
                    item.IsSelected = true;
                    RichTextBox rt = SelectRichContent(item);
                    rt.UpdateLayout();
                    rt.Focus();
                }

                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("There was an error loading this file:\n" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Recursive counterpart of the root loop in OpenTree. Each element that has header and
        /// content text becomes a child of current, in document order, and its own TreeViewItem
        /// children are processed the same way, so the recursion depth matches the nesting depth of
        /// the file.
        /// </summary>
        private void WalkOpenTree(XmlNodeList list, TreeViewItem current)
        {
            foreach (XmlNode node in list)
            {
                XmlElement x = node as XmlElement;
                XmlNode treeHeaderNode = x.SelectSingleNode("TreeViewHeader/text()");
                XmlNode richTextBoxNode = x.SelectSingleNode("RichTextBox/text()");

                if (richTextBoxNode != null)
                {
                    if (treeHeaderNode != null)
                    {
                        TreeViewItem newItem = CreateNewItem(treeHeaderNode.Value, richTextBoxNode.Value);
                        newItem.IsExpanded = true;
                        current.Items.Add(newItem);
                        XmlNodeList childItems = node.SelectNodes("TreeViewItem");
                        if (childItems.Count > 0)
                        {
                            WalkOpenTree(childItems, newItem);
                        }
                    }
                }

                
            }
        }

        /// <summary>
        /// Writes the whole tree as XML: a UmeDocument root holding a Header with Version and
        /// Application, followed by one TreeViewItem element per root item, in tree order. With a
        /// null encoding, XmlTextWriter writes UTF-8. The file at filename is created or
        /// overwritten.
        /// </summary>
        private void SaveTree(string filename)
        {
            XmlTextWriter xmldocWriter = new XmlTextWriter(filename, null);
            xmldocWriter.WriteStartDocument();
            int count = MainTree.Items.Count;
            xmldocWriter.WriteStartElement("UmeDocument");

            // Save Header Information
            xmldocWriter.WriteStartElement("Header");
            xmldocWriter.WriteStartElement("Version");
            xmldocWriter.WriteString(APP_VERSION);
            xmldocWriter.WriteEndElement();
            xmldocWriter.WriteStartElement("Application");
            xmldocWriter.WriteString("Ume Outliner");
            xmldocWriter.WriteEndElement();
            xmldocWriter.WriteEndElement();

            for (int i = 0; i < count; i++)
            {
                TreeViewItem root = MainTree.Items[i] as TreeViewItem;
                WalkTreeSave(root, xmldocWriter);
            }

            xmldocWriter.WriteEndElement();
            xmldocWriter.Close();

        }

        /// <summary>
        /// Writes one item: its header text first, then its entries in Items order. The panel at
        /// index 0 becomes a RichTextBox element holding RTF text, and each later TreeViewItem
        /// becomes a nested element through recursion. Example: an item with two children produces
        /// a TreeViewItem containing TreeViewHeader, RichTextBox and two nested TreeViewItem
        /// elements, the same shape that OpenTree reads back.
        /// </summary>
        private void WalkTreeSave(TreeViewItem item, XmlTextWriter xmldocWriter)
        {
            int maxCount = item.Items.Count;

            xmldocWriter.WriteStartElement("TreeViewItem");
            xmldocWriter.WriteStartElement("TreeViewHeader");
            xmldocWriter.WriteString(item.Header.ToString());
            xmldocWriter.WriteEndElement();

            if (maxCount > 0)
            {
                for (int i = 0; i < maxCount; i++)
                {
                    if (item.Items[i] is StackPanel)
                    {
                        xmldocWriter.WriteStartElement("RichTextBox");
                        StackPanel sp = item.Items[i] as StackPanel;
                        // The StackPanel's first visual child is the box created by CreateNewItem.
                        DependencyObject contentObject = VisualTreeHelper.GetChild(sp, 0);
                        RichTextBox rtbox = contentObject as RichTextBox;
                        string rtf = GetRichtextContent(rtbox);
                        xmldocWriter.WriteString(rtf);
                        xmldocWriter.WriteEndElement();
                    }
                    else if (item.Items[i] is TreeViewItem)
                    {
                        TreeViewItem subItem = item.Items[i] as TreeViewItem;
                        WalkTreeSave(subItem, xmldocWriter);
                    }
                }

                xmldocWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Uses the same save prompt as Open, then clears the tree, resets the title to
        /// Untitled.ume, clears both dirty flags and sets NO_PROMPT. Closing an empty new document
        /// therefore asks nothing until an item is added.
        /// </summary>
        private void New_Click(object sender, RoutedEventArgs e)
        {
            string messageBoxText;
            string caption = "Ume Outliner";
            
            if (MarkDirty == true)
            {
                 messageBoxText = "Do you want to save changes?";
                 MessageBoxButton button = MessageBoxButton.YesNoCancel;
                 MessageBoxImage icon = MessageBoxImage.Exclamation;
                 MessageBoxResult confirmation = MessageBox.Show(messageBoxText, caption, button, icon);
                 switch (confirmation)
                 {
                      case MessageBoxResult.Yes:
                      {
                           if (DocumentState == DOCUMENT_STATE.NO_PROMPT_SAVE)
                           {
                                SaveTree(Current_Open_File);
                           }
                           else
                           {
                                SaveAs_Click(sender, e);

                                if (DocumentState != DOCUMENT_STATE.NO_PROMPT_SAVE)
                                {
                                    return;
                                }
                           }

                            break;
                        }
                    case MessageBoxResult.No:
                    {
                        break;
                    }
                    case MessageBoxResult.Cancel:
                    {
                        return;
                    }
                }
            }
            
            this.Title = "Ume Outliner - Untitled.ume";
            MainTree.Items.Clear();
            MarkDirty = false;
            Marked = false;
            DocumentState = DOCUMENT_STATE.NO_PROMPT;
            ResetMenus();
        }

        private void AboutDialog_Click(object sender, RoutedEventArgs e)
        {
            AboutBox aboutDialog = new AboutBox();
            aboutDialog.ShowDialog();
        }

        /// <summary>
        /// Lets the user pick an image file and puts it into the selected item's box as an
        /// InlineUIContainer sized to the bitmap's own width and height. Inlines.Add appends the
        /// image at the end of the paragraph that contains the caret position rather than splitting
        /// the text at the caret.
        /// </summary>
        private void MenuInsertImage_Click(object sender, RoutedEventArgs e)
        {
            // get selected item....
            TreeViewItem item = (TreeViewItem)MainTree.SelectedItem;
            // get it's text box
            RichTextBox tb = SelectRichContent(item);
            
            // open a file dialog to select image
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Image files (*.jpg,*.jpeg,*.bmp,*.png,*.gif)|*.jpg;*.jpeg;*.bmp;*.png;*.gif";
            bool? result = dlg.ShowDialog();

            if(result == true)
            {
                TextPointer tp;
                tp = tb.CaretPosition.GetInsertionPosition(LogicalDirection.Forward);
                BitmapImage bi = new BitmapImage(new Uri(dlg.FileName));

                System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                img.Source = bi;
                img.Width = bi.Width;
                img.Height = bi.Height;

                InlineUIContainer ui = new InlineUIContainer(img);
                tp.Paragraph.Inlines.Add(ui);
                UpdateDirtyState();
                
            }
        }

        static private void build_Document(Object sender, Object visitedObject, bool start)
        {
            
        }

        /// <summary>
        /// Appends the printable XAML for one item and its descendants to doc. On reaching the
        /// item's panel, which comes first, it writes a section with the bold, escaped header and
        /// then a section with copies of the top-level blocks of the item's FlowDocument. Nested
        /// items recurse with indent + 1. The left margin is indent * 10, so a root gets 0, its
        /// children 10 and its grandchildren 20.
        /// </summary>
        void WalkPrintTree(ref string doc, TreeViewItem item, int indent)
        {
            int maxCount = item.Items.Count;

            if (maxCount > 0)
            {
                for (int i = 0; i < maxCount; i++)
                {
                    if (item.Items[i] is StackPanel)
                    {
                        StackPanel sp = item.Items[i] as StackPanel;
                        DependencyObject contentObject = VisualTreeHelper.GetChild(sp, 0);
                        RichTextBox rtbox = contentObject as RichTextBox;

                        // The document is serialised to XAML and parsed back, and that result is
                        // serialised again to a string, which is loaded as XML for querying.
                        FlowDocument xamlDoc = XamlReader.Parse(XamlWriter.Save(rtbox.Document)) as FlowDocument;
                        XmlDocument xmldoc = new XmlDocument();
                        string xmlstr = XamlWriter.Save(xamlDoc);
                        xmldoc.Load(new StringReader(xmlstr));
                        XmlNamespaceManager nm = new XmlNamespaceManager(xmldoc.NameTable);
                        // Serialised WPF elements use the presentation namespace as their default
                        // namespace, and XPath can match namespaced elements only through a
                        // prefix, so fd is bound to it.
                        nm.AddNamespace("fd", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
                        XmlNodeList xmlNodeList = xmldoc.SelectNodes("/fd:FlowDocument/*", nm);

                        
                        doc += "<Section Margin=\"" + indent * 10 + ",0,0,0\">";
                        // SecurityElement.Escape replaces characters such as < and & so that a
                        // title cannot break the generated XAML.
                        doc += "<Paragraph><Bold>" + System.Security.SecurityElement.Escape(Convert.ToString(item.Header)) + "</Bold></Paragraph>";
                        doc += "</Section>";
                        doc += "<Section Margin=\"" + indent * 10 + ",0,0,0\">";

                        foreach (XmlNode childNode in xmlNodeList)
                        {
                            XmlElement x = childNode as XmlElement;

                            if (x != null)
                            {
                                string strX = x.OuterXml;
                                doc += strX;
                            }
                        }

                        doc += "</Section>";

                    }
                    else if (item.Items[i] is TreeViewItem)
                    {
                        TreeViewItem subItem = item.Items[i] as TreeViewItem;
                        int newIndent = indent + 1;
                        WalkPrintTree(ref doc, subItem, newIndent);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a single FlowDocument in XAML from every root item in order and parses it. If the
        /// print dialog is confirmed, it sizes the document to the printable area and sends its
        /// paginator to the printer as a job named after the current file.
        /// </summary>
        private void MenuPrint_Click(object sender, RoutedEventArgs e)
        {
            // construct FlowDocument and print it....
            string doc = "";
            doc = "<FlowDocument xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">";
            int count = MainTree.Items.Count;

            for (int i = 0; i < count; i++)
            {
                TreeViewItem root = MainTree.Items[i] as TreeViewItem;
                WalkPrintTree(ref doc, root, 0);
            }

            doc += "</FlowDocument>";


            FlowDocument printDocument = XamlReader.Parse(doc) as FlowDocument;
            PrintDialog pd = new PrintDialog();
            bool? printSelected = pd.ShowDialog();

            if (printSelected == true)
            {
                printDocument.PageHeight = pd.PrintableAreaHeight;
                printDocument.PageWidth = pd.PrintableAreaWidth;
                printDocument.PagePadding = new Thickness(50);
                printDocument.ColumnGap = 0;
                // A column as wide as the page keeps the document in one column instead of the
                // FlowDocument's automatic multi-column layout.
                printDocument.ColumnWidth = pd.PrintableAreaWidth;
                IDocumentPaginatorSource idpSource = printDocument;
                pd.PrintDocument(idpSource.DocumentPaginator, "Ume Outliner: " + Current_Open_File);
            }

        }

        private void WalkTreePrint(TreeViewItem item)
        {
            int maxCount = item.Items.Count;

            if (maxCount > 0)
            {
                for (int i = 0; i < maxCount; i++)
                {
                    if (item.Items[i] is TreeViewItem)
                    {
                        TreeViewItem subItem = item.Items[i] as TreeViewItem;
                        WalkTreePrint(subItem);
                    }
                }
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Decides through e.Cancel whether closing goes ahead. A document tied to a file prompts
        /// only when the title carries the asterisk, and Yes saves in place. A document without a
        /// file prompts whenever it is in PROMPT_SAVE_AS, and a cancelled Save As keeps the window
        /// open. A NO_PROMPT document closes without asking.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            string messageBoxText;

            if (DocumentState == DOCUMENT_STATE.NO_PROMPT_SAVE)
            {
                // Current_Open_File must also be non-empty, since a direct save needs a path.
                if (Marked == true && Current_Open_File != "")
                {
                    messageBoxText = "Do you want to save changes?";
                    MessageBoxButton button = MessageBoxButton.YesNoCancel;
                    MessageBoxImage icon = MessageBoxImage.Exclamation;
                    MessageBoxResult confirmation = MessageBox.Show(messageBoxText, "Ume Outliner", button, icon);
                    switch (confirmation)
                    {
                        case MessageBoxResult.Yes:
                        {
                            SaveTree(Current_Open_File);
                            e.Cancel = false;
                            break;
                        }
                        case MessageBoxResult.No:
                        {
                            e.Cancel = false;
                            break;
                        }
                        case MessageBoxResult.Cancel:
                        {
                            e.Cancel = true;
                            return;
                        }
                    }
                }
            }

            if (DocumentState == DOCUMENT_STATE.PROMPT_SAVE_AS)
            {
                messageBoxText = "Do you want to save changes?";
                MessageBoxButton button = MessageBoxButton.YesNoCancel;
                MessageBoxImage icon = MessageBoxImage.Exclamation;
                MessageBoxResult confirmation = MessageBox.Show(messageBoxText, "Ume Outliner", button, icon);
                switch (confirmation)
                {
                    case MessageBoxResult.Yes:
                        {
                            SaveAsDialog();
                            // The window stays open unless the Save As dialog actually saved.
                            e.Cancel = DocumentState != DOCUMENT_STATE.NO_PROMPT_SAVE;
                            break;
                        }
                    case MessageBoxResult.No:
                        {
                            e.Cancel = false;
                            break;
                        }
                    case MessageBoxResult.Cancel:
                        {
                            e.Cancel = true;
                            return;
                        }
                }

                return;
            }

            e.Cancel = false;
        }

        /// <summary>
        /// Toggles strikethrough on the selection in the selected item's box. If the selection's
        /// decorations are missing or differ from Strikethrough, they are set to it; otherwise they
        /// are replaced by an empty collection. For a mixed selection the cast yields null, so
        /// strikethrough is applied.
        /// </summary>
        private void StrikeThrough_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem selectedItemFromTree = (TreeViewItem)MainTree.SelectedItem;
            RichTextBox richContent = SelectRichContent(selectedItemFromTree);

            TextDecorationCollection currentTextDecorationCollection = richContent.Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;

            if (currentTextDecorationCollection == null || !currentTextDecorationCollection.Equals(TextDecorations.Strikethrough))
            {
                currentTextDecorationCollection = TextDecorations.Strikethrough;
            }
            else
            {
                currentTextDecorationCollection = new TextDecorationCollection();
            }

            richContent.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, currentTextDecorationCollection);
            UpdateDirtyState();

        }

        /// <summary>
        /// Creates a fresh item and copies only the RTF content of the selected one into it. The
        /// title stays the default Untitled title, and child items are not copied. The content goes
        /// through the same string-to-UTF-8 load that is used when opening files.
        /// </summary>
        private TreeViewItem cloneTreeViewItem(TreeViewItem selected)
        {
            TreeViewItem newItem = CreateNewItem();

            RichTextBox origRtf = SelectRichContent(selected);
            RichTextBox newRtf = SelectRichContent(newItem);

            string rtfData = GetRichtextContentXML(origRtf);
            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(rtfData);
            MemoryStream memStream = new System.IO.MemoryStream(byteArray);
            TextRange rtfRange = new TextRange(newRtf.Document.ContentStart, newRtf.Document.ContentEnd);
            rtfRange.Load(memStream, DataFormats.Rtf);

            return newItem;
        }

        /// <summary>
        /// Inserts the copy directly after the selected item in the same collection, selects it and
        /// focuses its box. Example: with the selected item at index 2 in its parent's Items, the
        /// copy lands at 3 and later siblings move down by one.
        /// </summary>
        private void MenuClone_Click(object sender, RoutedEventArgs e)
        {
            // Clone the current payload
            TreeViewItem selectedItemFromTree = (TreeViewItem)MainTree.SelectedItem;
            TreeViewItem newItem = cloneTreeViewItem(selectedItemFromTree);
            DependencyObject parent = selectedItemFromTree.Parent;

            if (parent is TreeView)
            {
                int index = MainTree.Items.IndexOf(selectedItemFromTree);
                MainTree.Items.Insert(index + 1, newItem);
                newItem.IsExpanded = true;
                newItem.IsSelected = true;
                RichTextBox contentFocus = SelectRichContent(newItem);
                contentFocus.UpdateLayout();
                contentFocus.Focus();
            }
            else if (parent is TreeViewItem)
            {
                TreeViewItem parentItem = parent as TreeViewItem;
                int index = parentItem.Items.IndexOf(selectedItemFromTree);
                parentItem.Items.Insert(index + 1, newItem);
                newItem.IsExpanded = true;
                newItem.IsSelected = true;
                RichTextBox contentFocus = SelectRichContent(newItem);
                contentFocus.UpdateLayout();
                contentFocus.Focus();
            }

            UpdateDirtyState();
        }

        /// <summary>
        /// Moves everything from the selection start to the end of the selected item's document
        /// into a new item placed directly after it. The tail is saved as RTF and loaded into the
        /// new box before the range is cleared in the original. The new item gets a default
        /// Untitled title.
        /// </summary>
        private void MenuSplit_Click(object sender, RoutedEventArgs e)
        {
            // split the text box into two...
            TreeViewItem selectedItemFromTree = (TreeViewItem)MainTree.SelectedItem;
            RichTextBox origRtf = SelectRichContent(selectedItemFromTree);

            // get text from the selection start to the end, then delete it...
            // then create new branch with that text...

            TreeViewItem newItem = CreateNewItem();
            RichTextBox newRtf = SelectRichContent(newItem);

            TextRange otRangeOfText = new TextRange(origRtf.Selection.Start, origRtf.Document.ContentEnd);
            MemoryStream otStream = new System.IO.MemoryStream();
            otRangeOfText.Save(otStream, DataFormats.Rtf);
            string otText = System.Text.Encoding.Default.GetString(otStream.ToArray());

            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(otText);
            MemoryStream memStream = new System.IO.MemoryStream(byteArray);
            TextRange rtfRange = new TextRange(newRtf.Document.ContentStart, newRtf.Document.ContentEnd);

            rtfRange.Load(memStream, DataFormats.Rtf);
            // Setting Text to empty removes the tail, leaving in the original only the text before
            // the selection start.
            otRangeOfText.Text = "";

            DependencyObject parent = selectedItemFromTree.Parent;

            if (parent is TreeView)
            {
                int index = MainTree.Items.IndexOf(selectedItemFromTree);
                MainTree.Items.Insert(index + 1, newItem);
                newItem.IsExpanded = true;
                newItem.IsSelected = true;
                newRtf.UpdateLayout();
                newRtf.Focus();
            }
            else if (parent is TreeViewItem)
            {
                TreeViewItem parentItem = parent as TreeViewItem;
                int index = parentItem.Items.IndexOf(selectedItemFromTree);
                parentItem.Items.Insert(index + 1, newItem);
                newItem.IsExpanded = true;
                newItem.IsSelected = true;
                newRtf.UpdateLayout();
                newRtf.Focus();
            }

            UpdateDirtyState();
        }
        #endregion Menu Actions
    }

}
