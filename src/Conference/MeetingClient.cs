namespace RenteMex.Conference;

public static class MeetingClient
{
}
