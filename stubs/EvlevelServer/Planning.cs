// Stand-in for the Evlevel service: my work, sprints, and the Pro plan's epics and releases.
using Evlevel.Core;

namespace Evlevel.Server;

public static class PlanningRoutes
{
    public static void Map(WebApplication app, Store store, Hub hub)
    {
        Task Run(HttpContext ctx, Func<string, System.Text.Json.JsonElement, object?> h) => RequestJson.Run(ctx, store, h);
        string WsOf(string? ws, string me) => store.WorkspaceOf(ws ?? "", me).Id;
        void CardChanged(CardRow c) => store.BoardChanged(hub, store.BoardOfCard(c));

        // ---------- My work: my open cards, bucketed by due date (UTC days) ----------

        app.MapGet("/api/workspaces/{ws}/my-work", (HttpContext ctx, string ws) => Run(ctx, (me, _) =>
        {
            WsOf(ws, me);
            var now = DateTimeOffset.UtcNow;
            var today = now.UtcDateTime.Date;
            var work = new MyWork();
            var mine = store.Cards.Values.Where(c => c.Card.IsArchived != true && store.WorkspaceOfCard(c) == ws && c.Card.Assignees.Any(a => a.UserId == me))
                .Select(c => c.Card).OrderBy(c => c.DueDate).ThenBy(c => c.Title);
            foreach (var c in mine)
            {
                var due = c.DueDate?.UtcDateTime.Date;
                // Done cards stay a week, struck through, unless they were due before today.
                if (c.CompletedAt is { } done && (done < now.AddDays(-7) || due < today)) continue;
                var bucket = due is not { } d ? work.NoDueDate
                    : d < today ? work.Overdue : d == today ? work.DueToday : d <= today.AddDays(7) ? work.ThisWeek : work.Upcoming;
                var list = store.Lists[c.ListId];
                bucket.Add(new MyWorkCard
                {
                    Id = c.Id, Title = c.Title, BoardId = list.BoardId, BoardTitle = store.Boards[list.BoardId].Title,
                    ListTitle = list.List.Title, PriorityName = c.PriorityName, DueDate = c.DueDate, CompletedAt = c.CompletedAt,
                });
            }
            return work;
        }));

        // ---------- Sprints: one active per workspace ----------

        Sprint SprintView(Sprint s)
        {
            foreach (var sc in s.Cards ?? [])
                if (store.Cards.TryGetValue(sc.CardId, out var c)) (sc.Card, sc.Completed) = (store.RefOf(c), c.Card.CompletedAt is not null);
            return s;
        }
        InWorkspace<Sprint> SprintFor(string id, string me) =>
            store.Sprints.TryGetValue(id, out var s) && store.IsMember(s.WorkspaceId, me) ? s : throw new Fail(404, "Sprint not found.");

        app.MapGet("/api/sprints/active", (HttpContext ctx, string? workspaceId) => Run(ctx, (me, _) =>
        {
            var ws = WsOf(workspaceId, me);
            return store.Sprints.Values.FirstOrDefault(s => s.WorkspaceId == ws && s.Item.Status == "ACTIVE") is { } s
                ? SprintView(s.Item) : RequestJson.Null;
        }));

        app.MapPost("/api/sprints", (HttpContext ctx) => Run(ctx, (me, b) =>
        {
            var ws = WsOf(RequestJson.Str(b, "workspaceId"), me);
            var s = new Sprint
            {
                Id = store.NewId("s"), Name = RequestJson.Need(b, "name"), Goal = RequestJson.Str(b, "goal"), Status = RequestJson.Str(b, "status") ?? "ACTIVE",
                StartDate = RequestJson.Date(b, "startDate") ?? throw new Fail(400, "startDate is required."),
                EndDate = RequestJson.Date(b, "endDate") ?? throw new Fail(400, "endDate is required."), Cards = [],
            };
            if (s.Status == "ACTIVE" && store.Sprints.Values.Any(x => x.WorkspaceId == ws && x.Item.Status == "ACTIVE"))
                throw new Fail(409, "A sprint is already running. Close it first.");
            store.Sprints[s.Id] = new InWorkspace<Sprint>(ws, s);
            return s;
        }));

        app.MapPatch("/api/sprints/{id}", (HttpContext ctx, string id) => Run(ctx, (me, b) =>
        {
            var s = SprintFor(id, me).Item;
            if (RequestJson.Has(b, "goal")) s.Goal = RequestJson.Str(b, "goal");
            if (RequestJson.Has(b, "status")) s.Status = RequestJson.Need(b, "status");
            return SprintView(s);
        }));

        app.MapPost("/api/sprints/{id}/cards", (HttpContext ctx, string id) => Run(ctx, (me, b) =>
        {
            var s = SprintFor(id, me);
            var c = store.CardFor(RequestJson.Need(b, "cardId"), me);
            if (store.WorkspaceOfCard(c) != s.WorkspaceId) throw new Fail(400, "That card is in another workspace.");
            if (s.Item.Contains(c.Card.Id)) return null;
            (s.Item.Cards ??= []).Add(new Sprint.SprintCard { CardId = c.Card.Id });
            store.Log(c, me, "sprint.card_added", null, s.Item.Name);
            CardChanged(c);
            return null;
        }));

        // ---------- Epics (Pro) ----------

        Epic EpicView(Epic e)
        {
            var cards = store.Cards.Values.Where(c => c.Card.EpicEntityId == e.Id).ToList();
            var done = cards.Count(c => c.Card.CompletedAt is not null || ListKind.IsDone(store.Lists[c.Card.ListId].List.Title));
            (e.Count, e.Progress) = (new CardCounts { Cards = cards.Count }, cards.Count == 0 ? 0 : done * 100 / cards.Count);
            return e;
        }
        Epic EpicFor(string id, string me)
        {
            if (!store.Epics.TryGetValue(id, out var e) || !store.IsMember(e.WorkspaceId, me)) throw new Fail(404, "Epic not found.");
            store.RequirePro(e.WorkspaceId, me);
            return e.Item;
        }
        // The fields an epic's body carries: an absent field stays, null clears.
        void EditEpic(Epic e, System.Text.Json.JsonElement b)
        {
            if (RequestJson.Has(b, "title")) e.Title = RequestJson.Need(b, "title");
            if (RequestJson.Has(b, "description")) e.Description = RequestJson.Str(b, "description");
            if (RequestJson.Has(b, "color")) e.Color = RequestJson.Str(b, "color");
            if (RequestJson.Has(b, "status")) e.Status = RequestJson.Need(b, "status");
            if (RequestJson.Has(b, "startDate")) e.StartDate = RequestJson.Date(b, "startDate");
            if (RequestJson.Has(b, "targetDate")) e.TargetDate = RequestJson.Date(b, "targetDate");
        }

        app.MapGet("/api/epics", (HttpContext ctx, string? workspaceId) => Run(ctx, (me, _) =>
        {
            var ws = WsOf(workspaceId, me);
            store.RequirePro(ws, me);
            return store.Epics.Values.Where(e => e.WorkspaceId == ws).Select(e => EpicView(e.Item)).ToList();
        }));

        app.MapPost("/api/epics", (HttpContext ctx, string? workspaceId) => Run(ctx, (me, b) =>
        {
            var ws = WsOf(workspaceId, me);
            store.RequirePro(ws, me);
            var e = new Epic { Id = store.NewId("e"), Title = RequestJson.Need(b, "title") };
            EditEpic(e, b);
            store.Epics[e.Id] = new InWorkspace<Epic>(ws, e);
            return EpicView(e);
        }));

        app.MapPatch("/api/epics/{id}", (HttpContext ctx, string id) => Run(ctx, (me, b) =>
        {
            var e = EpicFor(id, me);
            EditEpic(e, b);
            return EpicView(e);
        }));

        // Its cards stay, without an epic.
        app.MapDelete("/api/epics/{id}", (HttpContext ctx, string id) => Run(ctx, (me, _) =>
        {
            var e = EpicFor(id, me);
            foreach (var c in store.Cards.Values.Where(c => c.Card.EpicEntityId == e.Id))
            {
                c.Card.EpicEntityId = null;
                store.Log(c, me, "epic.unlinked", e.Title);
                CardChanged(c);
            }
            store.Epics.Remove(id);
            return null;
        }));

        app.MapPatch("/api/epics/{epic}/cards/{card}", (HttpContext ctx, string epic, string card) => Run(ctx, (me, _) =>
        {
            var e = EpicFor(epic, me);
            var c = store.CardFor(card, me);
            if (store.WorkspaceOfCard(c) != store.Epics[epic].WorkspaceId) throw new Fail(400, "That card is in another workspace.");
            if (c.Card.EpicEntityId == e.Id) return null;
            c.Card.EpicEntityId = e.Id;
            store.Log(c, me, "epic.linked", null, e.Title);
            CardChanged(c);
            return null;
        }));

        app.MapDelete("/api/epics/{epic}/cards/{card}", (HttpContext ctx, string epic, string card) => Run(ctx, (me, _) =>
        {
            var e = EpicFor(epic, me);
            var c = store.CardFor(card, me);
            if (c.Card.EpicEntityId != e.Id) return null;
            c.Card.EpicEntityId = null;
            store.Log(c, me, "epic.unlinked", e.Title);
            CardChanged(c);
            return null;
        }));

        // ---------- Releases (Pro) ----------

        Release ReleaseView(Release r)
        {
            foreach (var rc in r.Cards ?? []) rc.Card = store.Cards.TryGetValue(rc.CardId, out var c) ? store.RefOf(c) : null;
            return r;
        }
        Release ReleaseFor(string id, string me)
        {
            if (!store.Releases.TryGetValue(id, out var r) || !store.IsMember(r.WorkspaceId, me)) throw new Fail(404, "Release not found.");
            store.RequirePro(r.WorkspaceId, me);
            return r.Item;
        }
        CardRow ReleaseCard(string release, string card, string me)
        {
            var c = store.CardFor(card, me);
            if (store.WorkspaceOfCard(c) != store.Releases[release].WorkspaceId) throw new Fail(400, "That card is in another workspace.");
            return c;
        }

        app.MapGet("/api/releases", (HttpContext ctx, string? workspaceId) => Run(ctx, (me, _) =>
        {
            var ws = WsOf(workspaceId, me);
            store.RequirePro(ws, me);
            return store.Releases.Values.Where(r => r.WorkspaceId == ws).Select(r => ReleaseView(r.Item)).ToList();
        }));

        app.MapGet("/api/releases/card/{card}", (HttpContext ctx, string card) => Run(ctx, (me, _) =>
        {
            var c = store.CardFor(card, me);
            store.RequirePro(store.WorkspaceOfCard(c), me);
            return store.Releases.Values.Where(r => r.Item.Cards?.Any(x => x.CardId == card) == true).Select(r => ReleaseView(r.Item)).ToList();
        }));

        app.MapPost("/api/releases", (HttpContext ctx) => Run(ctx, (me, b) =>
        {
            var ws = WsOf(RequestJson.Str(b, "workspaceId"), me);
            store.RequirePro(ws, me);
            var r = new Release
            {
                Id = store.NewId("r"), Name = RequestJson.Need(b, "name"), Version = RequestJson.Str(b, "version"),
                TargetDate = RequestJson.Date(b, "targetDate"), Cards = [],
            };
            store.Releases[r.Id] = new InWorkspace<Release>(ws, r);
            return r;
        }));

        app.MapPatch("/api/releases/{id}", (HttpContext ctx, string id) => Run(ctx, (me, b) =>
        {
            var r = ReleaseFor(id, me);
            var status = RequestJson.Need(b, "status");
            r.Status = Release.Statuses.Contains(status) ? status : throw new Fail(400, $"{status} isn't a release status.");
            return ReleaseView(r);
        }));

        // Its cards stay on their boards.
        app.MapDelete("/api/releases/{id}", (HttpContext ctx, string id) => Run(ctx, (me, _) =>
        {
            ReleaseFor(id, me);
            store.Releases.Remove(id);
            return null;
        }));

        app.MapPost("/api/releases/{id}/cards", (HttpContext ctx, string id) => Run(ctx, (me, b) =>
        {
            var r = ReleaseFor(id, me);
            var c = ReleaseCard(id, RequestJson.Need(b, "cardId"), me);
            if (r.Cards?.Any(x => x.CardId == c.Card.Id) == true) return null;
            (r.Cards ??= []).Add(new Release.ReleaseCard { CardId = c.Card.Id });
            store.Log(c, me, "release.linked", null, r.Name);
            CardChanged(c);
            return null;
        }));

        app.MapDelete("/api/releases/{id}/cards/{card}", (HttpContext ctx, string id, string card) => Run(ctx, (me, _) =>
        {
            var r = ReleaseFor(id, me);
            var c = ReleaseCard(id, card, me);
            if (r.Cards?.RemoveAll(x => x.CardId == card) is not > 0) return null;
            store.Log(c, me, "release.unlinked", r.Name);
            CardChanged(c);
            return null;
        }));
    }
}
