// Stand-in for the Evlevel service: boards, lists and cards over /api/, and who has a board open.
using System.Text.Json;
using Evlevel.Core;

namespace Evlevel.Server;

public static partial class StandIn
{
    static partial void MapBoards(WebApplication app, Store store, Hub hub)
    {
        BoardRoutes.Map(app, store, hub);
        CardRoutes.Map(app, store, hub);
        PlanningRoutes.Map(app, store, hub);
    }
}

public static class BoardRoutes
{
    public static void Map(WebApplication app, Store store, Hub hub)
    {
        Task Run(HttpContext ctx, Func<string, JsonElement, object?> h) => RequestJson.Run(ctx, store, h);

        // A board's create, rename and delete also reach the workspace, whose board list changes.
        void Changed(Board b)
        {
            store.BoardChanged(hub, b.Id);
            hub.Emit("ws:" + b.OrganizationId, "board:updated", new { boardId = b.Id });
        }

        app.MapGet("/api/boards", (HttpContext ctx, string? workspaceId) => Run(ctx, (me, _) =>
        {
            store.WorkspaceOf(workspaceId ?? "", me);
            return store.Boards.Values.Where(b => b.OrganizationId == workspaceId && b.Status == BoardStatus.active)
                .OrderBy(b => b.Position).ToList();
        }));

        app.MapPost("/api/boards", (HttpContext ctx) => Run(ctx, (me, body) =>
        {
            var ws = store.WorkspaceOf(RequestJson.Str(body, "workspaceId") ?? "", me).Id;
            var b = new Board(store.NewId("b"), RequestJson.Need(body, "title"), ws, BoardStatus.active,
                store.Boards.Values.Count(x => x.OrganizationId == ws), DateTime.UtcNow);
            store.Boards[b.Id] = b;
            store.BoardLabels[b.Id] = Store.DefaultLabels(store.NewId);
            Changed(b);
            return b;
        }));

        app.MapGet("/api/boards/{id}", (HttpContext ctx, string id) => Run(ctx, (me, _) => store.DetailOf(store.BoardFor(id, me))));

        app.MapPatch("/api/boards/{id}", (HttpContext ctx, string id) => Run(ctx, (me, body) =>
        {
            var b = store.Boards[id] = store.BoardFor(id, me) with { Title = RequestJson.Need(body, "title"), UpdatedAt = DateTime.UtcNow };
            Changed(b);
            return b;
        }));

        app.MapDelete("/api/boards/{id}", (HttpContext ctx, string id) => Run(ctx, (me, _) =>
        {
            var b = store.BoardFor(id, me);
            foreach (var l in store.Lists.Values.Where(l => l.BoardId == id).ToList()) DeleteList(l);
            store.Boards.Remove(id);
            store.BoardLabels.Remove(id);
            store.BoardViewers.Remove(id);
            Changed(b);
            return null;
        }));

        app.MapGet("/api/boards/{id}/archived-cards", (HttpContext ctx, string id) => Run(ctx, (me, _) =>
        {
            store.BoardFor(id, me);
            return store.Cards.Values.Where(c => c.Card.IsArchived == true && store.BoardOfCard(c) == id)
                .OrderByDescending(c => c.UpdatedAt)
                .Select(c => new ArchivedCard
                {
                    Id = c.Card.Id, Title = c.Card.Title, ListId = c.Card.ListId, UpdatedAt = c.UpdatedAt,
                    List = new TitleRef { Title = store.Lists[c.Card.ListId].List.Title },
                }).ToList();
        }));

        // ---------- Lists ----------

        app.MapPost("/api/lists", (HttpContext ctx) => Run(ctx, (me, body) =>
        {
            var b = store.BoardFor(RequestJson.Str(body, "boardId") ?? "", me);
            var list = new CardList
            {
                Id = store.NewId("l"), Title = RequestJson.Need(body, "title"), Color = RequestJson.Str(body, "color"),
                Position = store.Lists.Values.Where(l => l.BoardId == b.Id).Select(l => l.List.Position).DefaultIfEmpty(-1).Max() + 1,
            };
            store.Lists[list.Id] = new ListRow(b.Id, list);
            store.BoardChanged(hub, b.Id);
            return list;
        }));

        app.MapPatch("/api/lists/reorder", (HttpContext ctx) => Run(ctx, (me, body) =>
        {
            var b = store.BoardFor(RequestJson.Str(body, "boardId") ?? "", me);
            var order = RequestJson.Has(body, "orderedIds") && body.GetProperty("orderedIds").ValueKind == JsonValueKind.Array
                ? body.GetProperty("orderedIds").EnumerateArray().Select(e => e.GetString()).ToList()
                : throw new Fail(400, "orderedIds is required.");
            // Lists the order leaves out keep their order after the ones it names.
            var lists = store.Lists.Values.Where(l => l.BoardId == b.Id)
                .OrderBy(l => order.IndexOf(l.List.Id) is var i and >= 0 ? i : int.MaxValue).ThenBy(l => l.List.Position).ToList();
            for (var i = 0; i < lists.Count; i++) lists[i].List.Position = i;
            store.BoardChanged(hub, b.Id);
            return null;
        }));

        app.MapPatch("/api/lists/{id}", (HttpContext ctx, string id) => Run(ctx, (me, body) =>
        {
            var l = store.ListFor(id, me);
            if (RequestJson.Has(body, "title")) l.List.Title = RequestJson.Need(body, "title");
            if (RequestJson.Has(body, "color")) l.List.Color = RequestJson.Str(body, "color");
            if (RequestJson.Has(body, "wipLimit")) l.List.WipLimit = RequestJson.Int(body, "wipLimit");
            store.BoardChanged(hub, l.BoardId);
            return l.List;
        }));

        app.MapPost("/api/lists/{id}/archive-cards", (HttpContext ctx, string id) => Run(ctx, (me, _) =>
        {
            var l = store.ListFor(id, me);
            foreach (var c in store.CardsIn(id))
            {
                c.Card.IsArchived = true;
                store.Log(c, me, "card.archived");
            }
            store.BoardChanged(hub, l.BoardId);
            return null;
        }));

        app.MapDelete("/api/lists/{id}", (HttpContext ctx, string id) => Run(ctx, (me, _) =>
        {
            var l = store.ListFor(id, me);
            DeleteList(l);
            store.BoardChanged(hub, l.BoardId);
            return null;
        }));

        void DeleteList(ListRow l)
        {
            foreach (var c in store.Cards.Values.Where(c => c.Card.ListId == l.List.Id).ToList()) store.RemoveCard(c.Card.Id);
            store.Lists.Remove(l.List.Id);
        }

        // ---------- Cards ----------

        app.MapGet("/api/cards/{id}", (HttpContext ctx, string id) => Run(ctx, (me, _) => store.Detail(store.CardFor(id, me))));

        // Both the new-card form (NewCardPayload) and a task made from a chat message (listId, title,
        // description) come here.
        app.MapPost("/api/cards", (HttpContext ctx) => Run(ctx, (me, body) =>
        {
            var list = store.ListFor(RequestJson.Str(body, "listId") ?? "", me);
            var c = store.NewCard(list, RequestJson.Need(body, "title"));
            Apply(store, c, body, me, log: false);
            store.Log(c, me, "card.created");
            store.BoardChanged(hub, list.BoardId);
            return new CreatedCard { Id = c.Card.Id, Title = c.Card.Title };
        }));

        app.MapPatch("/api/cards/{id}", (HttpContext ctx, string id) => Run(ctx, (me, body) =>
        {
            var c = store.CardFor(id, me);
            var archived = c.Card.IsArchived == true;
            Apply(store, c, body, me, log: true);
            // A card brought back from the archive goes to the end of its list.
            if (archived && c.Card.IsArchived != true)
                c.Position = store.CardsIn(c.Card.ListId).Where(x => x != c).Select(x => x.Position).DefaultIfEmpty(-1).Max() + 1;
            store.BoardChanged(hub, store.BoardOfCard(c));
            return store.Detail(c);
        }));

        // toIndex counts in the destination's cards once the card has left its old slot.
        app.MapPatch("/api/cards/{id}/move", (HttpContext ctx, string id) => Run(ctx, (me, body) =>
        {
            var c = store.CardFor(id, me);
            var from = store.Lists[c.Card.ListId];
            var to = store.ListFor(RequestJson.Str(body, "listId") ?? "", me);
            var order = store.CardsIn(to.List.Id).Where(x => x != c).ToList();
            order.Insert(Math.Clamp(RequestJson.Int(body, "toIndex") ?? order.Count, 0, order.Count), c);
            c.Card.ListId = to.List.Id;
            for (var i = 0; i < order.Count; i++) order[i].Position = i;
            store.Renumber(from.List.Id);
            if (from != to) store.Log(c, me, "card.moved", from.List.Title, to.List.Title);
            c.UpdatedAt = DateTimeOffset.UtcNow;
            store.BoardChanged(hub, from.BoardId);
            if (to.BoardId != from.BoardId) store.BoardChanged(hub, to.BoardId);
            return null;
        }));

        app.MapDelete("/api/cards/{id}", (HttpContext ctx, string id) => Run(ctx, (me, _) =>
        {
            var c = store.CardFor(id, me);
            store.RemoveCard(id);
            store.Renumber(c.Card.ListId);
            store.BoardChanged(hub, store.Lists[c.Card.ListId].BoardId);
            return null;
        }));

        app.MapGet("/api/cards/{id}/activity", (HttpContext ctx, string id) => Run(ctx, (me, _) => store.CardFor(id, me).Card.Activities ?? []));

        // ---------- Who has a board open ----------

        void Presence(ClientEvent ev, bool join)
        {
            var id = RequestJson.Str(ev.Data, "boardId") ?? "";
            lock (store.Gate)
            {
                if (!store.Boards.TryGetValue(id, out var b) || !store.IsMember(b.OrganizationId, ev.UserId)) return;
                if (!store.BoardViewers.TryGetValue(id, out var viewers)) store.BoardViewers[id] = viewers = [];
                if (join)
                {
                    hub.Join("board:" + id, ev.SocketId, ev.Send);
                    viewers[ev.SocketId] = ev.UserId;
                }
                else
                {
                    hub.Leave("board:" + id, ev.SocketId);
                    viewers.Remove(ev.SocketId);
                }
                hub.Emit("board:" + id, "presence:update", store.BoardPresence(id));
            }
        }

        hub.Handlers["board:join"] = ev => { Presence(ev, join: true); return null; };
        hub.Handlers["board:leave"] = ev => { Presence(ev, join: false); return null; };
        hub.Disconnected += (_, socket) =>
        {
            lock (store.Gate)
                foreach (var (id, viewers) in store.BoardViewers)
                    if (viewers.Remove(socket)) hub.Emit("board:" + id, "presence:update", store.BoardPresence(id));
        };
    }

    /// Applies the card fields a body carries: an absent field stays, an explicit null clears it. Each
    /// change writes its activity entry when log is on.
    public static void Apply(Store store, CardRow row, JsonElement body, string me, bool log)
    {
        var c = row.Card;
        void Field<T>(string key, Func<T> read, T old, Action<T> set, Func<T, string> type)
        {
            if (!RequestJson.Has(body, key)) return;
            var value = read();
            if (EqualityComparer<T>.Default.Equals(value, old)) return;
            set(value);
            if (log) store.Log(row, me, type(value), Show(old), Show(value));
        }
        static string? Show(object? v) => v switch { DateTimeOffset d => Json.Iso(d), null => null, _ => v.ToString() };

        Field("title", () => RequestJson.Need(body, "title"), c.Title, v => c.Title = v, _ => "card.title_changed");
        Field("description", () => RequestJson.Str(body, "description"), c.Description, v => c.Description = v, _ => "card.description_changed");
        Field("priority", () => Priorities.Parse(RequestJson.Str(body, "priority"))?.ToString(), c.PriorityName, v => c.PriorityName = v, _ => "card.priority_changed");
        Field("type", () => CardTypes.Parse(RequestJson.Str(body, "type")).Api(), c.Type, v => c.Type = v, _ => "card.type_changed");
        Field("isArchived", () => RequestJson.Bool(body, "isArchived") ?? false, c.IsArchived == true, v => c.IsArchived = v, v => v ? "card.archived" : "card.unarchived");
        Field("dueDate", () => RequestJson.Date(body, "dueDate"), c.DueDate, v => c.DueDate = v, _ => "card.due_date_changed");
        Field("startDate", () => RequestJson.Date(body, "startDate"), c.StartDate, v => c.StartDate = v, _ => "card.start_date_changed");
        Field("completedAt", () => RequestJson.Date(body, "completedAt"), c.CompletedAt, v => c.CompletedAt = v, v => v is null ? "card.uncompleted" : "card.completed");
        Field("storyPoints", () => RequestJson.Int(body, "storyPoints"), c.StoryPoints, v => c.StoryPoints = v, _ => "card.story_points_changed");
        Field("estimate", () => RequestJson.Int(body, "estimate"), c.Estimate, v => c.Estimate = v, _ => "card.estimate_changed");
        Field("timeSpent", () => RequestJson.Int(body, "timeSpent"), c.TimeSpent, v => c.TimeSpent = v, _ => "card.time_spent_changed");
        Field("recurrenceRule", () => RequestJson.Str(body, "recurrenceRule"), c.RecurrenceRule is { } r ? Json.Write(r) : null,
            v => c.RecurrenceRule = v is null ? null : Json.Parse<RecurrenceRule>(body.GetProperty("recurrenceRule")), _ => "card.recurrence_changed");
    }
}
