// Stand-in for the SELTANIA node: calendar endpoints.
using System.Text.Json.Nodes;

namespace SeltaniaNode;

public static class CalendarApi
{
    public static void MapCalendar(this WebApplication app, NodeState state)
    {
    }
}
