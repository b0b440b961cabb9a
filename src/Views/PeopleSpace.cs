/*
 * Shows a three-column people screen for the active mail session: a rail with a mailbox picker and
 * a New person button, a searchable contact list, and an editor pane that takes the place of a
 * blank message once someone is picked or added. The list is rebuilt from the session's contact
 * store on each search edit, selection, save, delete or visible hub change. The selected row is
 * tracked only by its address. The editor's text boxes are built once and reused: selecting copies
 * a contact into them, and Save builds a fresh contact from them and hands it to the session.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace RenteMex.Linux.Views
{
    public class PeopleSpace : UserControl, ISpace
    {
        private readonly StackPanel _railInner;
        private readonly TextBox _search;
        private readonly StackPanel _listInner;
        private readonly StackPanel _blankState;
        private readonly ScrollViewer _editorHost;

        /// <summary>
        /// Address of the contact shown in the editor, or null while a new person is being entered
        /// or nobody is picked. Rows are highlighted by comparing their address to it, and Delete
        /// removes by it.
        /// </summary>
        private string? _selectedAddress;
        private string _query = "";
        /// <summary>
        /// Created once for the control's lifetime. BuildEditor places them in the layout, and
        /// SelectContact and OnNewContact only overwrite their text.
        /// </summary>
        private readonly TextBox _nameBox = new(), _addressBox = new(), _companyBox = new(), _phoneBox = new();
        private readonly TextBox _notesBox = new() { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 100 };

        /// <summary>
        /// Read fresh on each use, so every handler acts on whichever session is active at that
        /// moment. Null means no mailbox, and each handler then returns early.
        /// </summary>
        private RenteMex.Session.MailSession? S => State.Hub.Active;

        public PeopleSpace()
        {
            _railInner = new StackPanel { Spacing = 10 };
            _search = new TextBox { Watermark = "Find a person", Margin = new Avalonia.Thickness(12, 8, 12, 8) };
            _listInner = new StackPanel();

            var grid = new Grid { Background = Ui.Page };
            // Rail is 240 wide and the list 300; the editor column takes the remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(240)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(300)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

            var border = new Border { Background = Ui.Panel, BorderBrush = Ui.Border, BorderThickness = new Avalonia.Thickness(0, 0, 1, 0), Padding = new Avalonia.Thickness(14, 16, 14, 16), Child = _railInner };
            BuildRail();
            Grid.SetColumn(border, 0);
            grid.Children.Add(border);

            var ml = new Grid { Background = Ui.White };
            ml.RowDefinitions.Add(new RowDefinition(new GridLength(48)));
            ml.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));
            Grid.SetRow(_search, 0);
            ml.Children.Add(_search);
            // Only changes to the Text property are handled. Every edit stores the query and
            // rebuilds the whole list.
            _search.PropertyChanged += (_, e) => { if (e.Property.Name == "Text") { _query = _search.Text ?? ""; RenderList(); } };

            var mlScroll = new ScrollViewer { Content = _listInner };
            Grid.SetRow(mlScroll, 1);
            ml.Children.Add(mlScroll);

            var ml2 = new Border { Background = Ui.White, BorderBrush = Ui.Border, BorderThickness = new Avalonia.Thickness(0, 0, 1, 0), Child = ml };
            Grid.SetColumn(ml2, 1);
            grid.Children.Add(ml2);

            _blankState = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 8, MaxWidth = 360 };
            _blankState.Children.Add(new TextBlock { Text = "No one selected", FontSize = 22, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
            _blankState.Children.Add(new TextBlock { Text = "Pick a person, or add one to this mailbox. Names sync to web and phones.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Ui.Muted, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = Avalonia.Media.TextAlignment.Center });

            // The blank state and the editor share one grid cell, and only one is visible at a
            // time. The blank state shows first.
            _editorHost = new ScrollViewer { Padding = new Avalonia.Thickness(36, 28, 36, 28), IsVisible = false, Content = BuildEditor() };
            var mrt = new Grid { Background = Ui.White };
            mrt.Children.Add(_blankState);
            mrt.Children.Add(_editorHost);

            Grid.SetColumn(mrt, 2);
            grid.Children.Add(mrt);
            Content = grid;

            // The refresh is posted to the UI thread, so the event may be raised from any thread.
            // While this space is hidden, the event does nothing.
            State.Hub.Changed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (IsVisible) Refresh(); });
        }

        /// <summary>
        /// Clears and rebuilds the rail from scratch, so each call creates a new account picker.
        /// </summary>
        private void BuildRail()
        {
            _railInner.Children.Clear();
            _railInner.Children.Add(new TextBlock { Text = "People", FontSize = 20, FontWeight = FontWeight.SemiBold, Foreground = Ui.Green });
            _railInner.Children.Add(new TextBlock { Text = "Mailbox", FontSize = 12, Foreground = Ui.Muted });
            _railInner.Children.Add(AccountPicker.Create());
            _railInner.Children.Add(Ui.MutedText("Each SELTANIA account has its own people list. Pick a mailbox, then a name.", 12));
            var b = Ui.AccentButton("New person", OnNewContact);
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            _railInner.Children.Add(b);
        }

        /// <summary>
        /// Rebuilds the rail and the list, but leaves the editor's contents and visibility as they
        /// are.
        /// </summary>
        public void Refresh()
        {
            BuildRail();
            RenderList();
        }

        private void RenderList()
        {
            var session = S;
            _listInner.Children.Clear();
            // With no active session the list stays empty, without even the empty-list hint.
            if (session is null) return;
            // Sorted before filtering, keyed by name or by address when the name is blank, so ""
            // and "  " names sort among addresses. The match ignores case and hits on either
            // field. The top search box's text filters the same way, on top of this list's own box.
            var contacts = session.Store.Contacts
                .OrderBy(c => string.IsNullOrWhiteSpace(c.Name) ? c.Address : c.Name)
                .Where(c => new[] { _query, session.Search.Trim() }.All(q => q.Length == 0
                    || (c.Name?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                    || c.Address.Contains(q, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            foreach (var contact in contacts)
            {
                var grid = new Grid { Margin = new Avalonia.Thickness(0) };
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

                // The avatar is seeded with address plus name, so two entries with the same name
                // but different addresses get different seeds. Its label is the shown name, or the
                // address when the name is blank.
                var av = Ui.Avatar(contact.Address + contact.Name, string.IsNullOrWhiteSpace(contact.Name) ? contact.Address : contact.Name, 36);
                av.Margin = new Avalonia.Thickness(0, 0, 10, 0);
                Grid.SetColumn(av, 0);
                grid.Children.Add(av);

                var txtStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
                txtStack.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(contact.Name) ? contact.Address : contact.Name, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Ui.Ink, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
                txtStack.Children.Add(new TextBlock { Text = contact.Address, FontSize = 12, Foreground = Ui.Muted, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
                Grid.SetColumn(txtStack, 1);
                grid.Children.Add(txtStack);

                // Fixed when the row is built, and the hover handlers use this captured value.
                // Moving the highlight therefore needs a fresh RenderList, which SelectContact
                // runs.
                var selected = _selectedAddress == contact.Address;
                var itemBorder = new Border
                {
                    Child = grid,
                    Padding = new Avalonia.Thickness(14, 9, 14, 9),
                    Background = selected ? Ui.RowSelected : Avalonia.Media.Brushes.Transparent,
                    BorderBrush = Ui.Divider, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1)
                };
                itemBorder.PointerEntered += (_, _) => { if (!selected) itemBorder.Background = Ui.Hover; };
                itemBorder.PointerExited += (_, _) => { itemBorder.Background = selected ? Ui.RowSelected : Avalonia.Media.Brushes.Transparent; };
                var captured = contact;
                itemBorder.PointerPressed += (_, _) => SelectContact(captured);
                _listInner.Children.Add(itemBorder);
            }
            // Shown whenever the filtered list is empty, including when the store has contacts but
            // no search matches them.
            if (contacts.Count == 0)
                _listInner.Children.Add(Ui.MutedText("No people yet. Add one.", 12));
        }

        /// <summary>
        /// Copies the contact into the shared boxes and swaps the blank state for the editor. It
        /// then re-renders so the highlight moves to this row.
        /// </summary>
        private void SelectContact(RenteMex.Vault.MailContact contact)
        {
            _selectedAddress = contact.Address;
            _nameBox.Text = contact.Name;
            _addressBox.Text = contact.Address;
            _companyBox.Text = contact.Company;
            _phoneBox.Text = contact.Phone;
            _notesBox.Text = contact.Notes;
            _blankState.IsVisible = false;
            _editorHost.IsVisible = true;
            RenderList();
        }

        /// <summary>
        /// Lays out the editor once around the shared boxes. The buttons read the boxes and
        /// _selectedAddress when clicked, not when built.
        /// </summary>
        private Control BuildEditor()
        {
            var root = new StackPanel { Spacing = 14, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left };
            root.Children.Add(new TextBlock { Text = "Person", FontSize = 22, FontWeight = FontWeight.SemiBold, Foreground = Ui.Green });

            root.Children.Add(Card("Details",
                Field("Name", _nameBox),
                Field("Address", _addressBox),
                Field("Company", _companyBox),
                Field("Phone", _phoneBox)));
            root.Children.Add(Card("Notes", _notesBox));

            var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
            actions.Children.Add(Ui.AccentButton("Save", OnSaveContact));
            actions.Children.Add(Ui.TextButton("Write mail", OnMailContact));
            // No handler is passed here; the click is wired to OnDeleteContact below, after the
            // colour is set.
            var del = Ui.TextButton("Delete", null);
            del.Foreground = Ui.Danger;
            del.Click += (_, _) => OnDeleteContact();
            actions.Children.Add(del);
            root.Children.Add(actions);
            return root;
        }

        /// <summary>
        /// Wraps a header and the given controls in a rounded, bordered panel, with the children
        /// stacked in argument order.
        /// </summary>
        private static Control Card(string header, params Control[] children)
        {
            var stack = new StackPanel { Spacing = 12 };
            stack.Children.Add(new TextBlock { Text = header, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Ui.Green, Margin = new Avalonia.Thickness(0, 0, 0, 10) });
            foreach (var c in children) stack.Children.Add(c);
            return new Border { Background = Ui.White, BorderBrush = Ui.Border, BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(16, 14, 16, 14), Child = stack };
        }

        /// <summary>
        /// Stacks a small muted label above the given box.
        /// </summary>
        private static StackPanel Field(string label, Control box)
        {
            var p = new StackPanel { Spacing = 4 };
            p.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Ui.Muted });
            p.Children.Add(box);
            return p;
        }

        /// <summary>
        /// Clears the selection and every box so Save treats the entry as new. It then shows the
        /// editor with focus in the name box.
        /// </summary>
        private void OnNewContact()
        {
            _selectedAddress = null;
            _nameBox.Text = _addressBox.Text = _companyBox.Text = _phoneBox.Text = _notesBox.Text = "";
            _blankState.IsVisible = false;
            _editorHost.IsVisible = true;
            _nameBox.Focus();
        }

        /// <summary>
        /// Builds a new contact from the trimmed box text, with UpdatedAt stamped in Unix
        /// milliseconds. It then passes that contact to the session and refreshes the view.
        /// </summary>
        private void OnSaveContact()
        {
            var session = S;
            if (session is null) return;
            var contact = new RenteMex.Vault.MailContact
            {
                Name = (_nameBox.Text ?? "").Trim(),
                Address = (_addressBox.Text ?? "").Trim(),
                Company = (_companyBox.Text ?? "").Trim(),
                Phone = (_phoneBox.Text ?? "").Trim(),
                Notes = (_notesBox.Text ?? "").Trim(),
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // The address is required. Trimming happens first, so an address of "  " becomes ""
            // and Save returns without saving or showing any message.
            if (string.IsNullOrWhiteSpace(contact.Address)) return;
            // Whether this adds or replaces a contact is left to the session; this code only
            // supplies the contact.
            session.UpsertContact(contact);
            // A status text for the footer, followed by a state change notice so other views can
            // pick it up.
            State.StatusFooterMessage = "Person saved. Syncs to web and phones.";
            State.Raise();
            // Only the rail and list are rebuilt; the editor keeps showing what was typed, and
            // _selectedAddress is unchanged.
            Refresh();
        }

        private void OnDeleteContact()
        {
            var session = S;
            // Deletes by the remembered address, not the address box, so an edited but unsaved
            // address does not change what is removed. With nothing selected it does nothing.
            if (session is null || string.IsNullOrWhiteSpace(_selectedAddress)) return;
            session.DeleteContact(_selectedAddress);
            _selectedAddress = null;
            // After deleting, the blank state returns and the editor is hidden, matching the
            // cleared selection.
            _blankState.IsVisible = true;
            _editorHost.IsVisible = false;
            Refresh();
        }

        private void OnMailContact()
        {
            var session = S;
            // Uses the box text as typed and trimmed, so mail can be started to an address that
            // was never saved.
            var address = (_addressBox.Text ?? "").Trim();
            if (session is null || string.IsNullOrWhiteSpace(address)) return;
            new ComposeWindow(session, "new", address, null).Show(Ui.Main);
        }

        /// <summary>
        /// Picks the first contact in the list's sort order, ignoring both search filters, and
        /// selects it. A contact with name "" and address "a@x" sorts as "a@x". With no session or
        /// no contacts it does nothing.
        /// </summary>
        internal void SelectFirstForShot()
        {
            var contact = S?.Store.Contacts.OrderBy(c => string.IsNullOrWhiteSpace(c.Name) ? c.Address : c.Name).FirstOrDefault();
            if (contact is not null) SelectContact(contact);
        }
    }
}
