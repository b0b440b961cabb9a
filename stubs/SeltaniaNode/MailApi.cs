// Stand-in for the SELTANIA node: mail endpoints.
using System.Text.Json.Nodes;

namespace SeltaniaNode;

public static class MailApi
{
    public static void MapMail(this WebApplication app, NodeState state)
    {
    }
}
