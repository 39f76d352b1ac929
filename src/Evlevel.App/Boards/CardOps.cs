namespace Evlevel.App.Boards;

using Evlevel.App.ViewModels;
using Evlevel.Core;

/// <summary>
/// The shared “what can you do with a card” operations: duplicate, archive, delete, complete and copy link.
/// Each one lives here once instead of being copied at every site that offers it.
/// </summary>
public static class CardOps
{
    /// <summary>Duplicate a card into its list (“Copy of …”), labels included.</summary>
    public static async Task<string?> Duplicate(AppViewModel app, string listId, string title, string? description,
        Priority? priority, int? points, string type, IEnumerable<string> labelIds)
    {
        try
        {
            // The prefixed title is cut to 255 characters. For example, a 252-character title
            // gives 260 with "Copy of ", trimmed to 255.
            var clonedTitle = ("Copy of " + title).Length > 255 ? ("Copy of " + title)[..255] : "Copy of " + title;
            var created = await app.Api.CreateCard(new NewCardPayload(listId, clonedTitle, description,
                priority, CardTypes.Parse(type), null, null, points));
            foreach (var l in labelIds)
            {
                // A failed label add is swallowed so the card that was already created is still
                // returned. A duplicate may therefore end up with only some of its labels.
                try { await app.Api.AddLabel(created.Id, l); } catch { }
            }
            app.ShowToast($"Duplicated “{title}”", null);
            return created.Id;
        }
        catch (Exception ex) { app.ShowError(ex); return null; }
    }

    /// <summary>Archive a card; the toast offers an undo that brings the card straight back.</summary>
    public static async Task Archive(AppViewModel app, string id, string title, Func<Task> after)
    {
        try
        {
            // after() runs before the toast, so the view reflects the archive before undo is
            // offered. The failure path also calls after(), so the view is refreshed either way.
            await app.Api.UpdateCard(id, new CardPatch().Archived(true)); await after();
            app.ShowToast($"Archived “{title}”", async () =>
            {
                // Undo un-archives the same id and refreshes again, and its errors are shown
                // rather than thrown back into the toast.
                try { await app.Api.UpdateCard(id, new CardPatch().Archived(false)); await after(); }
                catch (Exception ex) { app.ShowError(ex); }
            });
        }
        catch (Exception ex) { app.ShowError(ex); await after(); }
    }

    /// <summary>Delete a card for real.</summary>
    public static async Task<bool> Delete(AppViewModel app, string id, string title)
    {
        try { await app.Api.DeleteCard(id); app.ShowToast($"Deleted “{title}”", null); return true; }
        catch (Exception ex) { app.ShowError(ex); return false; }
    }

    /// <summary>
    /// Reports failures only, with no toast and no refresh.
    /// </summary>
    public static async Task SetComplete(AppViewModel app, string id, bool done)
    {
        // The completion timestamp is the local time when marked done, and null clears it.
        try { await app.Api.UpdateCard(id, new CardPatch().Completed(done ? DateTimeOffset.Now : null)); }
        catch (Exception ex) { app.ShowError(ex); }
    }

    public static async Task CopyLink(AppViewModel app, Avalonia.Controls.Control? from, string id)
    {
        await BoardUi.CopyText(from, BoardUi.WebLink(app, id));
        app.ShowToast("Link copied", null);
    }
}
