// Stand-in for the SELTANIA node: chat endpoints.
using System.Text.Json.Nodes;

namespace SeltaniaNode;

public static class ChatApi
{
    public static void MapChat(this WebApplication app, NodeState state)
    {
    }
}
