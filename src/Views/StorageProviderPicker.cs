using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace RenteMex.Linux.Views;

/// <summary>
/// One-shot open picker backed by the owner window's Avalonia StorageProvider.
/// Returns the local path of the chosen file, or null when nothing was picked.
/// </summary>
internal class StorageProviderPicker
{
    public async Task<string?> PickOpenAsync(Avalonia.Controls.Window owner)
    {
        var provider = owner.StorageProvider;
        // Awaits until the dialog closes.
        var result = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Attach a file",
            AllowMultiple = false,
        });

        // An empty list means the dialog was cancelled; with AllowMultiple off, at most one entry
        // comes back, so only the first is read.
        return result.Count > 0 ? result[0].Path.LocalPath : null;
    }
}
