/*
 * Builds the Avalonia controls for the richer parts of a chat message: attachment images and file
 * cards, link previews, embedded project cards fetched through the app API, forwarded messages,
 * call records and reaction pills. Each public method takes the AppViewModel and one piece of
 * message data. It returns a new control, or null when there is nothing to show, so the bubble can
 * add the result directly. The only shared state is the static cards dictionary, which caches card
 * fetch tasks across views, plus subscriptions to app.Calls that last only while a call button is
 * in the visual tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.App.Controls;
using Evlevel.Core;
using static Evlevel.App.Ui.UiKit;

namespace Evlevel.App.Chat
{
    /// <summary>
    /// The rich bits of a Evlevel message - attachments, link unfurls, forwarded messages
    /// and calls - factored out so the bubble itself stays readable.
    /// </summary>
    public static class MessageParts
    {
        // MARK: Attachments

        public static Control? Attachments(AppViewModel app, IReadOnlyList<ChatAttachment> list)
        {
            // A null or empty list gives null, so the caller adds nothing. Images are always
            // placed above file cards, whatever their order in the list.
            if (list == null || list.Count <= 0) return null;
            var col = new StackPanel { Spacing = 6 };
            var images = list.Where(a => a.IsImage).ToList();
            // A lone image keeps its own proportions. Two or more become fixed 150-pixel squares
            // in a wrap panel.
            if (images.Count == 1) col.Children.Add(ImageTile(app, images[0], true));
            else if (images.Count > 1)
            {
                // Each tile takes 150 plus a 6-pixel right margin, which is 156. So 468 fits
                // exactly three tiles per row, and the fourth wraps.
                var grid = new WrapPanel { MaxWidth = 156 * 3 };
                foreach (var img in images)
                    grid.Children.Add(ChatUi.With(ImageTile(app, img, false), t => { t.Margin = new Thickness(0, 0, 6, 6); }));
                col.Children.Add(grid);
            }
            foreach (var file in list.Where(a => !a.IsImage))
                col.Children.Add(FileCard(app, file));
            return col;
        }

        /// An image tile that opens the larger viewer on click.
        private static Control ImageTile(AppViewModel app, ChatAttachment a, bool single)
        {
            // Missing dimensions default to 360x240. The scale fits the image inside a 360x280 box
            // and never enlarges it, because it is capped at 1. Max(…, 1) avoids dividing by zero.
            // For example, 1200x800 gives min(0.3, 0.35) = 0.3, so the tile is 360x240.
            double aw = a.Width ?? 360, ah = a.Height ?? 240;
            double scale = Math.Min(1, Math.Min(360 / Math.Max(aw, 1), 280 / Math.Max(ah, 1)));
            // Both sides are floored at 60 so thin images stay clickable. For example, 2000x100
            // scales by 0.18 to 360x18, and the height is then raised to 60.
            var size = single
                ? new Size(Math.Max(60, aw * scale), Math.Max(60, ah * scale))
                : new Size(150, 150);
            // A single image is letterboxed with Uniform, while grid tiles use UniformToFill and
            // are cropped to their square.
            var image = new RemoteImage { Url = a.Url, Stretch = single ? Stretch.Uniform : Stretch.UniformToFill, Width = size.Width, Height = size.Height };
            var holder = new Border { Width = size.Width, Height = size.Height, CornerRadius = new CornerRadius(8), ClipToBounds = true, BorderThickness = new Thickness(1), Child = image, Cursor = new Cursor(StandardCursorType.Hand), HorizontalAlignment = HorizontalAlignment.Left }
                .Res(Border.BackgroundProperty, "Surface2").Res(Border.BorderBrushProperty, "Border");
            // If loading fails, an icon replaces the image inside the same frame, so the tile
            // keeps its size.
            image.Failed += (_, _) => { holder.Child = UiKit.Icon("image", 22, "Text3"); };
            ToolTip.SetTip(holder, a.Name);
            // Only a left-button release opens the viewer. The right button shows the context
            // flyout instead.
            holder.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) ChatUi.ShowDialog(Viewer(app, a), holder); };
            holder.ContextFlyout = FileMenu(app, a);
            // The DownOnly Viewbox shrinks a single image when the bubble is narrower than its
            // computed width, but never scales it up.
            return single ? new Viewbox { Child = holder, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left } : holder;
        }

        /// <summary>
        /// Image tiles and file cards share this context menu. "Open in browser" does nothing when
        /// Url is not an absolute URI.
        /// </summary>
        private static MenuFlyout FileMenu(AppViewModel app, ChatAttachment a)
        {
            var fl = new MenuFlyout();
            fl.Items.Add(ChatUi.Item("Download", () => Downloader.Save(app, a), "download"));
            fl.Items.Add(ChatUi.Item("Open in browser", () => { if (Uri.TryCreate(a.Url, UriKind.Absolute, out var u)) AppViewModel.OpenUrl(u); }, "external"));
            return fl;
        }

        /// The bigger view, in a window of its own.
        public static Window Viewer(AppViewModel app, ChatAttachment a)
        {
            const double w = 900, h = 680;
            var win = new Window { Title = a.Name, Width = w, Height = h, MinWidth = 480, MinHeight = 360, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var bar = ChatUi.Columns("*,Auto,Auto",
                ChatUi.With(Text(a.Name), t => { t.FontWeight = FontWeight.SemiBold; t.VerticalAlignment = VerticalAlignment.Center; }),
                Button("Download", () => Downloader.Save(app, a), "quiet"),
                Button("Done", () => win.Close(), "quiet"));
            bar.Margin = new Thickness(14, 10);
            // The bar and the divider are docked to the top first. The image, added last, fills
            // the remaining space.
            var col = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            col.Children.Add(bar);
            var div = Divider(false);
            DockPanel.SetDock(div, Dock.Top);
            col.Children.Add(div);
            col.Children.Add(new RemoteImage { Url = a.Url, Stretch = Stretch.Uniform, Margin = new Thickness(12) });
            win.Content = col;
            // Escape closes the window, just like Done.
            win.KeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); };
            return win;
        }

        private static Control FileCard(AppViewModel app, ChatAttachment a)
        {
            // A null MIME type becomes empty so the Contains checks below can run. Such a file
            // gets the plain "file" icon unless IsVideo or IsAudio is set.
            var mime = a.MimeType ?? "";
            // Spreadsheets and presentations come first, as their office types contain "document".
            string icon = a.IsVideo ? "film" : a.IsAudio ? "music"
                : (mime.Contains("sheet") || mime.Contains("csv") || mime.Contains("excel")) ? "table"
                : (mime.Contains("presentation") || mime.Contains("powerpoint")) ? "presentation"
                : (mime.Contains("pdf") || mime.StartsWith("text/") || mime.Contains("word") || mime.Contains("document")) ? "file-text"
                : (mime.Contains("zip") || mime.Contains("compressed")) ? "file-zip"
                : "file";

            // The extension is taken without its dot and upper-cased, so "report.final.pdf" gives
            // "PDF". A name with no extension gives an empty string.
            string ext = Path.GetExtension(a.Name).TrimStart('.').ToUpperInvariant();
            // Empty parts are dropped, so the separator only appears between two real values. If
            // Format.Bytes returns empty, the meta line is just the extension.
            var meta = string.Join(" · ", new[] { Format.Bytes(a.Size), ext }.Where(s => !string.IsNullOrEmpty(s)));

            var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(ChatUi.With(Text(a.Name), t => { t.FontWeight = FontWeight.Medium; }));
            text.Children.Add(Text(meta, "small"));

            // Video/audio open in the browser rather than being a download.
            Control action;
            // Video and audio get an Open button that goes to the URL when it is absolute. Every
            // other file gets a download icon button.
            if (a.IsVideo || a.IsAudio)
                action = ChatUi.With(Button("Open", () => { if (Uri.TryCreate(a.Url, UriKind.Absolute, out var u)) AppViewModel.OpenUrl(u); }, "quiet"), b => { b.VerticalAlignment = VerticalAlignment.Center; });
            else
                action = ChatUi.With(IconButton("download", "Download", () => Downloader.Save(app, a), 16), b => { b.VerticalAlignment = VerticalAlignment.Center; });

            var inner = ChatUi.Columns("Auto,*,Auto",
                UiKit.Icon(icon, 22, "Info"), text, action);
            inner.ColumnSpacing = 10;

            var card = new Border { Child = inner, Padding = new Thickness(10), MaxWidth = 380, HorizontalAlignment = HorizontalAlignment.Left };
            card.Classes.Add("card");
            card.ContextFlyout = FileMenu(app, a);
            return card;
        }

        // MARK: Link unfurling

        public static Control LinkPreview(LinkPreview p)
        {
            // Site name, title and description are each added only when non-null. A preview with
            // none of them shows just the accent bar and, if present, the thumbnail.
            var text = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Top };
            if (p.SiteName is { } site) text.Children.Add(ChatUi.With(Text(site, "small"), t => { t.FontWeight = FontWeight.SemiBold; }));
            if (p.Title is { } title) text.Children.Add(ChatUi.With(Wrap(title), t => { t.FontWeight = FontWeight.SemiBold; t.MaxLines = 2; t.Res(TextBlock.ForegroundProperty, "Info"); }));
            if (p.Description is { } desc) text.Children.Add(ChatUi.With(Wrap(desc), t => { t.FontSize = 12.5; t.MaxLines = 3; t.Res(TextBlock.ForegroundProperty, "Text2"); }));

            // The accent bar sits in the first column and the text in the stretching middle one.
            // The third Auto column stays empty unless there is an image.
            var grid = ChatUi.Columns("Auto,*,Auto",
                new Border { Width = 3, CornerRadius = new CornerRadius(2) }.Res(Border.BackgroundProperty, "BorderHi"),
                text);
            grid.ColumnSpacing = 10;
            if (p.ImageUrl is { } img)
            {
                var thumb = new Border { Width = 72, Height = 72, CornerRadius = new CornerRadius(6), ClipToBounds = true, VerticalAlignment = VerticalAlignment.Top, Child = new RemoteImage { Url = img, Stretch = Stretch.UniformToFill } };
                // The thumbnail is placed in the third column so it sits to the right of the text.
                Grid.SetColumn(thumb, 2);
                grid.Children.Add(thumb);
            }
            // The transparent background makes the whole card respond to the pointer, not just the
            // text, so a click anywhere opens the link.
            var card = new Border { Child = grid, MaxWidth = 460, HorizontalAlignment = HorizontalAlignment.Left, Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand) };
            ToolTip.SetTip(card, p.Url);
            card.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left && Uri.TryCreate(p.Url, UriKind.Absolute, out var u)) AppViewModel.OpenUrl(u); };
            return card;
        }

        // MARK: Evlevel cards

        /// Embedded cards are fetched once per id and shared between views;
        /// a failed fetch is dropped so the next view tries again.
        private static readonly Dictionary<string, Task<ChatCardSummary?>> cards = new();

        public static Control? CardUnfurls(AppViewModel app, string body)
        {
            // No unfurls appear unless the workspace exists and reports projects. A null Workspace
            // also returns null.
            if (app.Workspace?.HasProjects != true) return null;
            // Card ids are pulled from the message body using the configured web app host. If none
            // are found, nothing is shown.
            var ids = CardLinks.Ids(body, app.Config.WebApp.Host);
            if (ids.Count == 0) return null;
            var col = new StackPanel { Spacing = 6 };
            // Each id gets its own placeholder, which is filled in asynchronously.
            foreach (var id in ids) col.Children.Add(CardUnfurl(app, id));
            return col;
        }

        private static Control CardUnfurl(AppViewModel app, string id)
        {
            var host = new ContentControl();
            // A cached task is reused, so repeated ids or several views of the same message share
            // one API call.
            if (!cards.TryGetValue(id, out var task))
                cards[id] = task = Fetch();

            async Task<ChatCardSummary?> Fetch()
            {
                // Any exception becomes a null result, so awaiting the task does not throw and
                // Load treats failure as null.
                try { return await app.Api.ChatCard(id); } catch { return null; }
            }

            async Task Load()
            {
                var c = await task;
                // A failed fetch is removed from the cache so a later view retries. This
                // placeholder stays empty.
                if (c == null) { cards.Remove(id); return; }

                var meta = ChatUi.Row(6);
                if (c.Priority is { } priority)
                {
                    // Matching is exact and case-sensitive. Any other value, such as "URGENT" or
                    // "high", falls through to Low.
                    var (label, color) = priority switch
                    {
                        "CRITICAL" => ("Critical", Color.Parse("#F87171")),
                        "HIGH" => ("High", Color.Parse("#F59E0B")),
                        "MEDIUM" => ("Medium", Color.Parse("#60A5FA")),
                        _ => ("Low", Color.Parse("#94A3B8")),
                    };
                    meta.Children.Add(Chip(label, color, true));
                }
                // A Done chip appears whenever CompletedAt is set, alongside any priority chip.
                if (c.CompletedAt != null) meta.Children.Add(Chip("Done", ChatUi.ColorOf("Ok")));
                if (c.DueDate is { } due) meta.Children.Add(ChatUi.With(Text("Due " + Format.DueLabel(due), "small"), t => { t.VerticalAlignment = VerticalAlignment.Center; }));

                var text = ChatUi.Column(3, ChatUi.With(Text(c.Title), t => { t.FontWeight = FontWeight.SemiBold; }));
                // The meta row is added only when it has a chip or a due label, which avoids an
                // empty gap under the title.
                if (meta.Children.Count > 0) text.Children.Add(meta);

                var grid = ChatUi.Columns("Auto,*", UiKit.Icon("checklist", 18, "Purple"), text);
                grid.ColumnSpacing = 10;
                var card = new Border { Child = grid, Padding = new Thickness(10), MaxWidth = 380, HorizontalAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StandardCursorType.Hand) };
                card.Classes.Add("card");
                // A left click sets app.OpenCardId to the fetched card's Id.
                card.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) app.OpenCardId = c.Id; };
                host.Content = card;
            }

            // The load is started without being awaited. The empty host is returned at once and
            // receives its card when the fetch finishes.
            _ = Load();
            return host;
        }

        /// A message someone forwarded: who said it, where, and the content.
        public static Control Forwarded(AppViewModel app, ForwardedMessage f)
        {
            var chat = app.Chat;
            // The header shows the original author's avatar, name and short timestamp, not the
            // forwarder's.
            var header = ChatUi.Row(6, ChatUi.Avatar(app, f.AuthorId, 18, false), ChatUi.With(Text(chat.Name(f.AuthorId)), t => { t.FontWeight = FontWeight.SemiBold; t.FontSize = 12.5; }),
                ChatUi.With(Text(Format.DateTimeShort(f.CreatedAt), "small"), t => { t.VerticalAlignment = VerticalAlignment.Center; }));
            var inner = ChatUi.Column(4, header);
            // An empty body is skipped. Attachments returns null for none, and the pattern test
            // then adds nothing.
            if (f.Body.Length > 0) inner.Children.Add(MessageText.Build(app, f.Body, 13));
            if (Attachments(app, f.Attachments) is { } files) inner.Children.Add(files);

            // The "View message" link appears only when chat.Channel finds the original channel.
            if (chat.Channel(f.ChannelId) is { } ch)
            {
                // Jump receives a Message rebuilt from the forwarded fields: id, channel, author,
                // body and time.
                var open = Button($"From {ChatUi.ConversationTitle(chat, ch)} · View message",
                    () => chat.Jump(new Message { Id = f.MessageId, ChannelId = f.ChannelId, AuthorId = f.AuthorId, Body = f.Body, CreatedAt = f.CreatedAt }), "link");
                open.FontSize = 11.5;
                inner.Children.Add(open);
            }

            var grid = ChatUi.Columns("Auto,*",
                new Border { Width = 3, CornerRadius = new CornerRadius(2), Background = ChatUi.Tint("Purple", 0.6) },
                inner);
            grid.ColumnSpacing = 10;
            grid.MaxWidth = 520;
            grid.HorizontalAlignment = HorizontalAlignment.Left;
            return grid;
        }

        // MARK: Calls

        public static Control Call(AppViewModel app, CallInfo call)
        {
            // A call counts as active for as long as EndedAt is null.
            bool active = call.EndedAt == null;
            string kind = call.Video == true ? "Video call" : "Call";
            // Duration is shown in whole minutes, rounded down and at least 1. So 59 seconds gives
            // 1 min, 150 seconds gives 2 min, and a missing duration gives 1 min.
            string title = active ? kind + " in progress"
                : call.Outcome switch
                {
                    "missed" => "Missed " + kind.ToLowerInvariant(),
                    "declined" => kind + " declined",
                    _ => $"{kind} ended · {Math.Max(1, (call.DurationSec ?? 0) / 60)} min",
                };
            // The icon is "Ok"-coloured while the call is active, "Err" for a missed call, and
            // "Text3" otherwise.
            var bubble = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Child = ChatUi.With(UiKit.Icon(call.Video == true ? "video" : "phone", 16, active ? "Ok" : call.Outcome == "missed" ? "Err" : "Text3"), i => { i.HorizontalAlignment = HorizontalAlignment.Center; }) }
                        .Res(Border.BackgroundProperty, "Surface2");
            var text = ChatUi.Column(2, ChatUi.With(Text(title), t => { t.FontWeight = FontWeight.SemiBold; }));
            text.VerticalAlignment = VerticalAlignment.Center;
            // The participant count and the Join or Show button appear only for active calls.
            if (active) text.Children.Add(Text($"{CallLogic.InCallCount(call)} in the call", "small"));
            var inner = ChatUi.Row(10, bubble, text);
            if (active) inner.Children.Add(CallAction(app, call));
            var card = new Border { Child = inner, Padding = new Thickness(10), CornerRadius = new CornerRadius(10), HorizontalAlignment = HorizontalAlignment.Left };
            card.Classes.Add("card");
            return card;
        }

        /// Join, or: this one is yours and in progress already, so the button leads back to it.
        private static Control CallAction(AppViewModel app, CallInfo call)
        {
            var host = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
            // When app.Calls is already in this call, the button shows its window instead of
            // joining again.
            void Refresh() => host.Content = app.Calls.Call?.Id == call.Id
                ? Button("Show call", app.Calls.ShowWindow, "brand")
                : Button("Join", () => app.Calls.Join(call), "brand");
            // Only changes to the Call property matter. Post runs Refresh on the UI thread
            // whichever thread raised the event.
            PropertyChangedEventHandler changed = (_, e) => { if (e.PropertyName == "Call") Dispatcher.UIThread.Post(Refresh); };
            // The handler subscribes when the button enters the visual tree and refreshes straight
            // away. It unsubscribes on leaving, so a removed button stops reacting. Until
            // attached, the host has no content.
            host.AttachedToVisualTree += (_, _) => { app.Calls.PropertyChanged += changed; Refresh(); };
            host.DetachedFromVisualTree += (_, _) => app.Calls.PropertyChanged -= changed;
            return host;
        }

        /// Toggle reactions, followed by an "add" button that opens the emoji picker.
        public static Control Reactions(AppViewModel app, Message m, Action<Flyout>? pickerOpened = null)
        {
            var chat = app.Chat;
            var row = new WrapPanel();
            foreach (var r in m.Reactions)
            {
                // A reaction that includes the current user is drawn in Accent colours.
                bool mine = r.UserIds.Contains(chat.MeId);
                var pill = new TextBlock { Text = $"{r.Emoji} {r.UserIds.Count}", FontSize = 12.5, FontWeight = FontWeight.Medium }
                    .Res(TextBlock.ForegroundProperty, mine ? "Accent" : "Text2");
                var btn = new Button
                {
                    Content = pill,
                    Padding = new Thickness(8, 2),
                    CornerRadius = new CornerRadius(99),
                    Margin = new Thickness(0, 0, 6, 4),
                    BorderThickness = new Thickness(1),
                    Background = mine ? ChatUi.Tint("Accent", 0.1) : Brush("Surface2"),
                    BorderBrush = mine ? ChatUi.Tint("Accent", 0.4) : Brush("Border"),
                };
                var who = WhoReacted(chat, r);
                ToolTip.SetTip(btn, who);
                // The accessible name repeats the emoji, the count and the same "who reacted"
                // sentence as the tooltip.
                AutomationProperties.SetName(btn, $"{r.Emoji} {r.UserIds.Count}, {who}");
                // A click calls chat.React with this pill's emoji. What that does to an existing
                // reaction is decided by ChatModel.React.
                btn.Click += (_, _) => chat.React(m, r.Emoji);
                row.Children.Add(btn);
            }
            var addButton = new Button
            {
                Content = UiKit.Icon("smile", 13, "Text3"),
                Padding = new Thickness(7, 3),
                CornerRadius = new CornerRadius(99),
                Margin = new Thickness(0, 0, 6, 4),
                BorderThickness = new Thickness(0),
            }.Res(Avalonia.Controls.Button.BackgroundProperty, "Surface2");
            ToolTip.SetTip(addButton, "Add reaction");
            // Choosing an emoji in the picker reacts to this message with it.
            var picker = EmojiPicker.Flyout(e => chat.React(m, e));
            addButton.Flyout = picker;
            // The caller receives the picker flyout as soon as it is built, before it is ever
            // opened.
            pickerOpened?.Invoke(picker);
            row.Children.Add(addButton);
            return row;
        }

        public static string WhoReacted(ChatModel chat, Reaction r)
        {
            // The current user is shown as "You". Names keep the order of UserIds.
            var names = r.UserIds.Select(id => id == chat.MeId ? "You" : chat.Name(id)).ToList();
            // One name gives "You reacted with X". With no users, FirstOrDefault yields null,
            // which concatenates as empty.
            if (names.Count <= 1) return names.FirstOrDefault() + " reacted with " + r.Emoji;
            // All names but the last are joined with commas, and the last is added with "and". For
            // example, A, B and C gives "A, B and C reacted with X".
            return string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1] + " reacted with " + r.Emoji;
        }
    }
}
