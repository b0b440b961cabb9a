namespace RenteMex.Calls;

public static class CallAnnounce
{
    /// <summary>The caller's status while the other side rings.</summary>
    public static string OutgoingCalling() => "Calling…";
}
