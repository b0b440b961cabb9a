using Avalonia.Controls;
using RenteMex.Session;

namespace RenteMex.Linux.Views;

public class CallWindow : Window
{
    public static CallWindow? Current { get; private set; }
    public static void Open(MailSession session) => throw new NotImplementedException();
    public void Paint() => throw new NotImplementedException();
    public void DismissQuietly() => throw new NotImplementedException();
}
