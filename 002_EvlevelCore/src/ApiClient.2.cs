namespace Evlevel.Core;

public partial class ApiClient
{
    /// <summary>
    /// Same endpoint as Card, but read into the lighter chat summary shape.
    /// </summary>
    public Task<ChatCardSummary> ChatCard(string id) =>
        Request<ChatCardSummary>(HttpMethod.Get, $"cards/{Uri.EscapeDataString(id)}");

    public Task<ChatTaskBoard> ChatTaskBoardLists(string boardId) =>
        Request<ChatTaskBoard>(HttpMethod.Get, $"boards/{Uri.EscapeDataString(boardId)}");
}
