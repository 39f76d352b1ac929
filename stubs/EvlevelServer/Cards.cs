// Stand-in for the Evlevel service: the parts of a card (checklist, comments, assignees, labels,
// blockers, wiki links, pull requests, approval) and its attachments.
using System.Text.Json;
using System.Text.RegularExpressions;
using Evlevel.Core;

namespace Evlevel.Server;

public static partial class CardRoutes
{
    public static void Map(WebApplication app, Store store, Hub hub)
    {
        // Changes one card and tells its board.
        Task OnCard(HttpContext ctx, string id, Action<CardRow, string, JsonElement> change) => RequestJson.Run(ctx, store, (me, body) =>
        {
            var c = store.CardFor(id, me);
            change(c, me, body);
            store.BoardChanged(hub, store.BoardOfCard(c));
            return null;
        });
        string Name(string user) => store.Ref(user).Name;

        // ---------- Checklist ----------

        app.MapPost("/api/cards/{id}/checklist", (HttpContext ctx, string id) => OnCard(ctx, id, (c, me, b) =>
        {
            var text = RequestJson.Need(b, "text");
            if (c.Card.Checklists.Count == 0) c.Card.Checklists.Add(new Checklist { Id = store.NewId("cl"), Title = "Checklist" });
            var items = c.Card.Checklists[0].Items;
            items.Add(new ChecklistItem { Id = store.NewId("ci"), Title = text, Position = items.Select(i => i.Position).DefaultIfEmpty(-1).Max() + 1 });
            store.Log(c, me, "checklist.item_added", null, text);
        }));

        ChecklistItem Item(CardRow c, string id) =>
            c.Card.ChecklistItems.FirstOrDefault(i => i.Id == id) ?? throw new Fail(404, "Checklist item not found.");

        app.MapPatch("/api/cards/{id}/checklist/{item}", (HttpContext ctx, string id, string item) => OnCard(ctx, id, (c, me, b) =>
        {
            var i = Item(c, item);
            var done = RequestJson.Bool(b, "done") ?? throw new Fail(400, "done is required.");
            if (i.IsComplete == done) return;
            i.IsComplete = done;
            store.Log(c, me, done ? "checklist.item_completed" : "checklist.item_uncompleted", null, i.Title);
        }));

        app.MapDelete("/api/cards/{id}/checklist/{item}", (HttpContext ctx, string id, string item) => OnCard(ctx, id, (c, me, _) =>
        {
            var i = Item(c, item);
            foreach (var l in c.Card.Checklists) l.Items.Remove(i);
            store.Log(c, me, "checklist.item_deleted", i.Title);
        }));

        // ---------- Comments: the card's assignees hear of them ----------

        app.MapPost("/api/cards/{id}/comments", (HttpContext ctx, string id) => OnCard(ctx, id, (c, me, b) =>
        {
            c.Card.Comments.Add(new Comment
            {
                Id = store.NewId("cm"), Body = RequestJson.Need(b, "body"), CreatedAt = DateTimeOffset.UtcNow, Author = store.Ref(me), AuthorId = me,
            });
            store.Log(c, me, "comment.added");
            foreach (var a in c.Card.Assignees.Where(a => a.UserId != me))
                store.Notify(hub, a.UserId, $"{Name(me)} commented on “{c.Card.Title}”", c.Card.Id);
        }));

        // ---------- Assignees: someone assigned by another hears of it ----------

        app.MapPost("/api/cards/{id}/assignees", (HttpContext ctx, string id) => OnCard(ctx, id, (c, me, b) =>
        {
            var user = RequestJson.Need(b, "userId");
            if (!store.IsMember(store.WorkspaceOfCard(c), user)) throw new Fail(400, "They aren't in this workspace.");
            if (c.Card.Assignees.Any(a => a.UserId == user)) return;
            c.Card.Assignees.Add(new Assignee { UserId = user, User = store.Ref(user) });
            store.Log(c, me, "assignee.added", null, Name(user));
            if (user != me) store.Notify(hub, user, $"{Name(me)} assigned you to “{c.Card.Title}”", c.Card.Id);
        }));

        app.MapDelete("/api/cards/{id}/assignees/{user}", (HttpContext ctx, string id, string user) => OnCard(ctx, id, (c, me, _) =>
        {
            if (c.Card.Assignees.RemoveAll(a => a.UserId == user) > 0) store.Log(c, me, "assignee.removed", Name(user));
        }));

        // ---------- Labels: those of the card's board ----------

        app.MapPost("/api/cards/{id}/labels", (HttpContext ctx, string id) => OnCard(ctx, id, (c, me, b) =>
        {
            var labelId = RequestJson.Need(b, "labelId");
            var label = store.BoardLabels.GetValueOrDefault(store.BoardOfCard(c))?.FirstOrDefault(l => l.Id == labelId)
                ?? throw new Fail(404, "Label not found.");
            if (c.Card.Labels.Any(l => l.LabelId == labelId)) return;
            c.Card.Labels.Add(new LabelLink { LabelId = labelId, Label = label });
            store.Log(c, me, "label.added", null, label.Name);
        }));

        app.MapDelete("/api/cards/{id}/labels/{label}", (HttpContext ctx, string id, string label) => OnCard(ctx, id, (c, me, _) =>
        {
            if (c.Card.Labels.FirstOrDefault(l => l.LabelId == label) is { } l && c.Card.Labels.Remove(l))
                store.Log(c, me, "label.removed", l.Label.Name);
        }));

        // ---------- Blockers: the path names the blocking card ----------

        app.MapPost("/api/cards/{id}/blockers", (HttpContext ctx, string id) => OnCard(ctx, id, (c, me, b) =>
        {
            var blocker = store.CardFor(RequestJson.Need(b, "blockingCardId"), me);
            if (blocker == c) throw new Fail(400, "A card can't block itself.");
            if ((c.Card.BlockedBy ??= []).Any(x => x.BlockerId == blocker.Card.Id)) throw new Fail(400, "That card already blocks this one.");
            c.Card.BlockedBy.Add(new BlockerLink { BlockerId = blocker.Card.Id });
            store.Log(c, me, "blocker.added", null, blocker.Card.Title);
        }));

        app.MapDelete("/api/cards/{id}/blockers/{blocker}", (HttpContext ctx, string id, string blocker) => OnCard(ctx, id, (c, me, _) =>
        {
            if (c.Card.BlockedBy?.RemoveAll(x => x.BlockerId == blocker) > 0)
                store.Log(c, me, "blocker.removed", store.Cards.GetValueOrDefault(blocker)?.Card.Title ?? blocker);
        }));

        // ---------- Wiki pages ----------

        app.MapGet("/api/wiki/workspaces/{ws}/search", (HttpContext ctx, string ws, string? q) => RequestJson.Run(ctx, store, (me, _) =>
        {
            store.WorkspaceOf(ws, me);
            return store.WikiPages.Values.Where(p => p.WorkspaceId == ws && p.Item.Title.Contains(q ?? "", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Item).OrderBy(p => p.Title).ToList();
        }));

        app.MapPost("/api/cards/{id}/wiki-links", (HttpContext ctx, string id) => OnCard(ctx, id, (c, me, b) =>
        {
            var page = store.WikiPages.GetValueOrDefault(RequestJson.Need(b, "wikiPageId")) is { } p && p.WorkspaceId == store.WorkspaceOfCard(c)
                ? p.Item : throw new Fail(404, "Wiki page not found.");
            if ((c.Card.WikiLinks ??= []).Any(l => l.PageId == page.Id)) return;
            c.Card.WikiLinks.Add(new WikiLink { Id = store.NewId("wl"), PageId = page.Id, Page = page });
            store.Log(c, me, "wiki.linked", null, page.Title);
        }));

        // The page id or the link's own id.
        app.MapDelete("/api/cards/{id}/wiki-links/{page}", (HttpContext ctx, string id, string page) => OnCard(ctx, id, (c, me, _) =>
        {
            if (c.Card.WikiLinks?.FirstOrDefault(l => l.PageId == page || l.Id == page) is { } l && c.Card.WikiLinks.Remove(l))
                store.Log(c, me, "wiki.unlinked", l.Page?.Title);
        }));

        // ---------- Pull requests, one path per provider ----------

        foreach (var provider in Enum.GetValues<PullRequestProvider>())
        {
            var path = $"/api/cards/{{id}}/{provider.Path()}";
            app.MapPost(path, (HttpContext ctx, string id) => OnCard(ctx, id, (c, me, b) =>
            {
                var url = RequestJson.Need(b, "url");
                var m = Uri.TryCreate(url, UriKind.Absolute, out var u) ? PullPath().Match(u.AbsolutePath) : Match.Empty;
                if (!m.Success) throw new Fail(400, $"That isn't a link to a {provider.Label()} pull request.");
                var (repo, number) = (m.Groups[1].Value.Replace("/_git/", "/"), int.Parse(m.Groups[2].Value));
                var link = new PullRequestLink { Id = store.NewId("pr"), Url = url, Status = "open" };
                if (provider == PullRequestProvider.GitHub) (link.PrNumber, link.Repo) = (number, repo);
                else if (provider == PullRequestProvider.AzureDevOps) (link.PrId, link.RepoPath) = (number, repo);
                else (link.PrId, link.RepoSlug) = (number, repo);
                Links(c.Card, provider).Add(link);
                store.Log(c, me, "pull_request.linked", null, url);
            }));
            app.MapDelete(path + "/{link}", (HttpContext ctx, string id, string link) => OnCard(ctx, id, (c, me, _) =>
            {
                var links = Links(c.Card, provider);
                if (links.FirstOrDefault(l => l.Id == link) is { } l && links.Remove(l)) store.Log(c, me, "pull_request.unlinked", l.Url);
            }));
        }

        // ---------- Approval ----------

        app.MapPost("/api/cards/{id}/submit-for-approval", (HttpContext ctx, string id) => OnCard(ctx, id, (c, me, _) =>
        {
            (c.Card.ApprovalStatus, c.Card.ApprovalNotes) = ("PENDING", null);
            store.Log(c, me, "card.submitted_for_approval");
        }));

        foreach (var (verb, status) in new[] { ("approve", "APPROVED"), ("reject", "REJECTED") })
            app.MapPost($"/api/cards/{{id}}/{verb}", (HttpContext ctx, string id) => OnCard(ctx, id, (c, me, b) =>
            {
                (c.Card.ApprovalStatus, c.Card.ApprovalNotes) = (status, RequestJson.Str(b, "notes"));
                store.Log(c, me, status == "APPROVED" ? "card.approved" : "card.rejected", null, c.Card.ApprovalNotes);
            }));

        // ---------- Attachments: presign a /storage URL, PUT there, then confirm ----------

        app.MapGet("/api/attachments/card/{id}", (HttpContext ctx, string id) =>
            RequestJson.Run(ctx, store, (me, _) => store.CardFor(id, me).Card.Attachments ?? []));

        app.MapPost("/api/attachments/presign", (HttpContext ctx) => RequestJson.Run(ctx, store, (me, b) =>
        {
            store.CardFor(RequestJson.Str(b, "cardId") ?? "", me);
            var name = SafeName().Replace(RequestJson.Need(b, "filename"), "_");
            var key = $"{store.NewId("att")}-{name}";
            var url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/storage/{key}";
            return new PresignedUpload { UploadUrl = url, S3Key = key, FileUrl = url };
        }));

        app.MapPost("/api/attachments", (HttpContext ctx) => RequestJson.Run(ctx, store, (me, b) =>
        {
            var c = store.CardFor(RequestJson.Str(b, "cardId") ?? "", me);
            var key = RequestJson.Need(b, "s3Key");
            if (!store.Blobs.ContainsKey(key)) throw new Fail(400, "The file hasn't been uploaded.");
            var a = new CardAttachment
            {
                Id = store.NewId("ca"), Filename = RequestJson.Need(b, "filename"), FileUrl = RequestJson.Need(b, "url"),
                FileSize = RequestJson.Int(b, "size"), MimeType = RequestJson.Str(b, "mimeType"), CreatedAt = DateTimeOffset.UtcNow, UploadedBy = store.Ref(me),
            };
            (c.Card.Attachments ??= []).Add(a);
            store.AttachmentKeys[a.Id] = key;
            store.Log(c, me, "attachment.added", null, a.Filename);
            store.BoardChanged(hub, store.BoardOfCard(c));
            return a;
        }));

        app.MapDelete("/api/attachments/{id}", (HttpContext ctx, string id) => RequestJson.Run(ctx, store, (me, _) =>
        {
            var c = store.Cards.Values.FirstOrDefault(c => c.Card.Attachments?.Any(a => a.Id == id) == true && store.IsMember(store.WorkspaceOfCard(c), me))
                ?? throw new Fail(404, "Attachment not found.");
            var a = c.Card.Attachments!.First(a => a.Id == id);
            c.Card.Attachments!.Remove(a);
            if (store.AttachmentKeys.Remove(id, out var key)) store.Blobs.Remove(key);
            store.Log(c, me, "attachment.removed", a.Filename);
            store.BoardChanged(hub, store.BoardOfCard(c));
            return null;
        }));
    }

    private static List<PullRequestLink> Links(CardDetail c, PullRequestProvider p) => p switch
    {
        PullRequestProvider.GitHub => c.GithubLinks ??= [],
        PullRequestProvider.AzureDevOps => c.AzureDevOpsLinks ??= [],
        _ => c.BitbucketLinks ??= [],
    };

    /// "/owner/repo/pull/12", "/org/project/_git/repo/pullrequest/12", "/team/repo/pull-requests/12".
    [GeneratedRegex(@"^/(.+?)/(?:pull|pullrequest|pull-requests)/(\d+)")]
    private static partial Regex PullPath();

    [GeneratedRegex(@"[^A-Za-z0-9._-]")]
    private static partial Regex SafeName();
}
