// Stand-in for the Evlevel service: boards, lists, cards, wiki pages, sprints, epics and releases in
// memory, with their seed. Cards are kept in the Core's own CardDetail shape; answers are built from it.
using Evlevel.Core;

namespace Evlevel.Server;

/// A list and the board it sits on; its Cards stay empty here and are filled per answer.
public sealed record ListRow(string BoardId, CardList List);

/// A card as stored: the wire shape plus its place in the list and its last change.
public sealed class CardRow(CardDetail card)
{
    public CardDetail Card { get; } = card;
    public double Position { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// Something that belongs to one workspace.
public sealed record InWorkspace<T>(string WorkspaceId, T Item);

public sealed partial class Store
{
    public Dictionary<string, Board> Boards { get; } = [];
    /// Board id → the labels its cards can carry.
    public Dictionary<string, List<CardLabel>> BoardLabels { get; } = [];
    public Dictionary<string, ListRow> Lists { get; } = [];
    /// Card id (a display id such as "ACME-3") → card.
    public Dictionary<string, CardRow> Cards { get; } = [];
    public Dictionary<string, InWorkspace<WikiPageRef>> WikiPages { get; } = [];
    public Dictionary<string, InWorkspace<Sprint>> Sprints { get; } = [];
    public Dictionary<string, InWorkspace<Epic>> Epics { get; } = [];
    public Dictionary<string, InWorkspace<Release>> Releases { get; } = [];
    /// Card attachment id → the storage key of its file.
    public Dictionary<string, string> AttachmentKeys { get; } = [];
    /// Board id → socket id → user id of everyone who has the board open.
    public Dictionary<string, Dictionary<string, string>> BoardViewers { get; } = [];
    private int cardNumber;

    public Board BoardFor(string id, string me) =>
        Boards.TryGetValue(id, out var b) && IsMember(b.OrganizationId, me) ? b : throw new Fail(404, "Board not found.");

    public ListRow ListFor(string id, string me) =>
        Lists.TryGetValue(id, out var l) && IsMember(Boards[l.BoardId].OrganizationId, me) ? l : throw new Fail(404, "List not found.");

    public CardRow CardFor(string id, string me) =>
        Cards.TryGetValue(id, out var c) && IsMember(WorkspaceOfCard(c), me) ? c : throw new Fail(404, "Card not found.");

    public string BoardOfCard(CardRow c) => Lists[c.Card.ListId].BoardId;
    public string WorkspaceOfCard(CardRow c) => Boards[BoardOfCard(c)].OrganizationId;

    /// Epics and releases are on the Pro plan only.
    public void RequirePro(string workspaceId, string me)
    {
        if (WorkspaceOf(workspaceId, me).Plan != "PRO") throw new Fail(403, "Upgrade the workspace to use them.");
    }

    /// Tells everyone with the board open that it changed; they reload it.
    public void BoardChanged(Hub hub, string boardId) => hub.Emit("board:" + boardId, "board:updated", new { boardId });

    /// Writes a card's activity entry (newest first) and marks it changed.
    public void Log(CardRow c, string me, string type, string? old = null, string? @new = null)
    {
        (c.Card.Activities ??= []).Insert(0, new Activity
        {
            Id = NewId("a"), ActionType = type, OldValue = old, NewValue = @new, CreatedAt = DateTimeOffset.UtcNow, User = Ref(me),
        });
        c.UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// A new card at the end of a list; its id is the workspace's key and a number, e.g. "ACME-7".
    public CardRow NewCard(ListRow list, string title)
    {
        var ws = Boards[list.BoardId].OrganizationId;
        var key = new string(Workspaces[ws].Name.Where(char.IsLetter).Take(4).ToArray()).ToUpperInvariant();
        var card = new CardDetail
        {
            Id = $"{(key.Length > 0 ? key : "CARD")}-{++cardNumber}", ListId = list.List.Id, Title = title, Type = "TASK",
            IsArchived = false, Activities = [], Attachments = [], GithubLinks = [], AzureDevOpsLinks = [],
            BitbucketLinks = [], BlockedBy = [], WikiLinks = [], CreatedAt = DateTimeOffset.UtcNow,
        };
        var row = new CardRow(card) { Position = CardsIn(list.List.Id).Select(c => c.Position).DefaultIfEmpty(-1).Max() + 1 };
        Cards[card.Id] = row;
        return row;
    }

    /// A list's cards that are not archived, in order.
    public List<CardRow> CardsIn(string listId) =>
        Cards.Values.Where(c => c.Card.ListId == listId && c.Card.IsArchived != true).OrderBy(c => c.Position).ToList();

    public void Renumber(string listId)
    {
        var i = 0;
        foreach (var c in CardsIn(listId)) c.Position = i++;
    }

    /// Deletes a card and every reference to it: sprints, releases, blockers, its attachments' files.
    public void RemoveCard(string id)
    {
        if (Cards.Remove(id, out var gone))
            foreach (var a in gone.Card.Attachments ?? [])
                if (AttachmentKeys.Remove(a.Id, out var key)) Blobs.Remove(key);
        foreach (var s in Sprints.Values) s.Item.Cards?.RemoveAll(x => x.CardId == id);
        foreach (var r in Releases.Values) r.Item.Cards?.RemoveAll(x => x.CardId == id);
        foreach (var c in Cards.Values) c.Card.BlockedBy?.RemoveAll(x => x.BlockerId == id);
    }

    public CardRef RefOf(CardRow r) => new()
    {
        Id = r.Card.Id, Title = r.Card.Title, Type = r.Card.Type, Priority = r.Card.PriorityName,
        StoryPoints = r.Card.StoryPoints, DueDate = r.Card.DueDate, List = new TitleRef { Title = Lists[r.Card.ListId].List.Title },
    };

    /// The stored card with its board and blockers brought up to date.
    public CardDetail Detail(CardRow r)
    {
        var c = r.Card;
        c.BoardId = BoardOfCard(r);
        c.Board = new BoardRef { Id = c.BoardId, WorkspaceId = WorkspaceOfCard(r) };
        foreach (var l in c.BlockedBy ?? []) l.Blocker = Cards.TryGetValue(l.BlockerId, out var b) ? RefOf(b) : null;
        return c;
    }

    public CardSummary Summary(CardRow r)
    {
        var c = Detail(r);
        return new CardSummary
        {
            Id = c.Id, ListId = c.ListId, Title = c.Title, Description = c.Description, PriorityName = c.PriorityName,
            Type = c.Type, StartDate = c.StartDate, DueDate = c.DueDate, CompletedAt = c.CompletedAt,
            StoryPoints = c.StoryPoints, Position = r.Position, Assignees = c.Assignees, Labels = c.Labels,
            ChecklistTotal = c.ChecklistItems.Count, ChecklistDone = c.ChecklistItems.Count(i => i.IsComplete),
            EpicEntityId = c.EpicEntityId, RecurrenceRule = c.RecurrenceRule, BlockedBy = c.BlockedBy,
            Count = new CardCounts { Comments = c.Comments.Count, Attachments = c.Attachments?.Count ?? 0 },
        };
    }

    public BoardDetail DetailOf(Board b) => new()
    {
        Id = b.Id, WorkspaceId = b.OrganizationId, Title = b.Title,
        Lists = Lists.Values.Where(l => l.BoardId == b.Id).OrderBy(l => l.List.Position).Select(l =>
        {
            var list = l.List.Copy();
            list.Cards = CardsIn(list.Id).Select(Summary).ToList();
            return list;
        }).ToList(),
    };

    /// Everyone who has the board open, once each.
    public PresenceUpdate BoardPresence(string boardId) => new()
    {
        BoardId = boardId,
        Users = (BoardViewers.TryGetValue(boardId, out var v) ? v.Values.ToList() : []).Distinct().Select(u => new PresenceUser
        {
            UserId = u, DisplayName = Users.GetValueOrDefault(u)?.DisplayName, AvatarUrl = Users.GetValueOrDefault(u)?.AvatarUrl,
        }).ToList(),
    };

    public static List<CardLabel> DefaultLabels(Func<string, string> newId) =>
    [
        new() { Id = newId("lb"), Name = "Bug", Color = "#f85149" },
        new() { Id = newId("lb"), Name = "Feature", Color = "#2f81f7" },
        new() { Id = newId("lb"), Name = "Design", Color = "#a371f7" },
    ];

    /// One board "Product" (b1) with lists Todo, In Progress and Done (l1–l3), five cards, and three wiki pages.
    partial void SeedBoards()
    {
        var now = DateTimeOffset.UtcNow;
        var today = new DateTimeOffset(now.UtcDateTime.Date.AddHours(17), TimeSpan.Zero);
        Boards["b1"] = new Board("b1", "Product", "ws1", BoardStatus.active, 0, now.UtcDateTime);
        var labels = BoardLabels["b1"] = DefaultLabels(NewId);
        string[] titles = ["Todo", "In Progress", "Done"];
        for (var i = 0; i < 3; i++)
            Lists[$"l{i + 1}"] = new ListRow("b1", new CardList { Id = $"l{i + 1}", Title = titles[i], Position = i, Color = ListColors.Color(i + 1) });

        CardRow Card(string list, string title, string by, string priority, string type, DateTimeOffset? due, string[] people, int label)
        {
            var r = NewCard(Lists[list], title);
            var c = r.Card;
            (c.PriorityName, c.Type, c.DueDate) = (priority, type, due);
            c.Assignees = people.Select(p => new Assignee { UserId = p, User = Ref(p) }).ToList();
            c.Labels = [new LabelLink { LabelId = labels[label].Id, Label = labels[label] }];
            Log(r, by, "card.created");
            return r;
        }

        Card("l1", "Fix the sign-in redirect", "u2", "HIGH", "BUG", today.AddDays(-1), ["u1"], 0);
        Card("l1", "Write the release notes", "u1", "LOW", "TASK", today, ["u2"], 1);
        var flow = Card("l2", "Design the onboarding flow", "u1", "MEDIUM", "STORY", today.AddDays(3), ["u1", "u2"], 2).Card;
        flow.Checklists = [new Checklist { Id = NewId("cl"), Title = "Checklist", Items =
            new[] { "Sketch the screens", "Review with support", "Hand off to engineering" }
                .Select((t, i) => new ChecklistItem { Id = NewId("ci"), Title = t, IsComplete = i == 0, Position = i }).ToList() }];
        flow.Comments = [new Comment { Id = NewId("cm"), Body = "First sketches are in the wiki.", CreatedAt = now, Author = Ref("u2"), AuthorId = "u2" }];
        Card("l2", "Attach files to cards", "u2", "HIGH", "STORY", null, ["u1"], 1).Card.StoryPoints = 5;
        Card("l3", "Set up continuous integration", "u3", "MEDIUM", "TASK", today.AddDays(-2), ["u3"], 1).Card.CompletedAt = now.AddDays(-1);

        (string Title, string Emoji, string Space)[] pages =
            [("Onboarding guide", "📘", "Product"), ("Release process", "🚀", "Engineering"), ("API conventions", "🧩", "Engineering")];
        foreach (var (title, emoji, space) in pages)
        {
            var page = new WikiPageRef { Id = NewId("w"), Title = title, Emoji = emoji, SpaceId = "sp-" + space.ToLowerInvariant(), Space = new TitleRef { Title = space } };
            WikiPages[page.Id] = new InWorkspace<WikiPageRef>("ws1", page);
        }
    }
}
