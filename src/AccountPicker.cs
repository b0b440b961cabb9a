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
        // A selection the user made wins over the hub's active account; the hub's choice is used
        // only when the box has nothing selected yet.
        var previous = box.SelectedItem as string ?? State.Hub.Active?.Address;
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
