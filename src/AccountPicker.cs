using System.Linq;
using Avalonia.Controls;
using RenteMex.Vault;

namespace RenteMex.Linux;

// "Which email" dropdown for every screen. Backed by the hub's open
// accounts; changing the selection switches the app-wide active
// account.
public static class AccountPicker
{
    public static ComboBox Create()
    {
        var box = new ComboBox
        {
            MinWidth = 220,
            MaxWidth = 340,
            MinHeight = 32,
            FontSize = 13,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        Fill(box);
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is not string addr) return;
            var account = State.Hub.Accounts.FirstOrDefault(c => c.Address == addr);
            // Skipping the call when the account is already active stops Fill's reselection from
            // switching accounts again.
            if (account is not null && account.AccountId != State.Hub.Active?.AccountId)
                State.Hub.Select(account.AccountId);
        };
        return box;
    }

    // Rebuilds the dropdown from the hub, keeping the current
    // selection by address where it still exists.
    public static void Fill(ComboBox box)
    {
        // The hub's active account wins, as a selection the user made has already been made
        // active; the box's own selection is used only when the hub has none.
        var previous = State.Hub.Active?.Address ?? box.SelectedItem as string;
        box.Items.Clear();
        foreach (var c in State.Hub.Accounts) box.Items.Add(c.Address);
        if (!string.IsNullOrEmpty(previous))
            foreach (var item in box.Items)
                if (item as string == previous) { box.SelectedItem = item; return; }
        // When the previous address is gone, the first account is selected, which fires
        // SelectionChanged and makes it active.
        if (box.ItemCount > 0) box.SelectedIndex = 0;
    }
}
