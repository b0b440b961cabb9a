namespace RenteMex.Calls;

public static class CallAnnounce
{
    public static string OutgoingCalling() => throw new NotImplementedException();
}
