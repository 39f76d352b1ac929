using System.IO;
using System.Threading;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Evlevel.App.Services;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Chat;

/// <summary>
/// Cancelled is separate from Failed so the chip can tell a user abort from an error.
/// </summary>
public enum UploadState { Ready, Uploading, Done, Failed, Cancelled }

/// <summary>A composer attachment being uploaded, rendered by the chip.</summary>
public sealed partial class UploadItem : ObservableObject
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public required string MimeType { get; init; }
    public long Size { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public Bitmap? Preview { get; init; }
    /// <summary>
    /// Settable so it can be filled in after the item was created.
    /// </summary>
    public ChatAttachment? Attachment { get; set; }
    /// <summary>
    /// Observable so the chip re-renders as progress changes.
    /// </summary>
    [ObservableProperty] private double progress;
    [ObservableProperty] private UploadState state = UploadState.Ready;
    [ObservableProperty] private string? error;
    /// <summary>
    /// Token for the in-flight upload, if one has started.
    /// </summary>
    internal CancellationTokenSource? Cancel { get; set; }
}

/// <summary>
/// The composer's attachments: each file is reserved, PUT to its upload URL with progress, and
/// kept as the attachment the message is sent with. Changed may fire on any thread; the composer
/// posts to the UI thread.
/// </summary>
public sealed class UploadQueue
{
    readonly List<UploadItem> items = [];
    /// <summary>Where the last files went, so Retry can start an item again.</summary>
    string? workspaceId;
    ApiClient? api;

    public event Action? Changed;

    /// <summary>A snapshot, safe to walk while uploads finish.</summary>
    public IReadOnlyList<UploadItem> Items { get { lock (items) return items.ToList(); } }

    public bool Busy => Items.Any(i => i.State == UploadState.Uploading);

    /// <summary>A new list each time, so the composer can clear the queue and still send these.</summary>
    public IReadOnlyList<ChatAttachment> Ready =>
        Items.Where(i => i.State == UploadState.Done && i.Attachment != null).Select(i => i.Attachment!).ToList();

    public string? Error { get; private set; }

    public void Add(IEnumerable<string> paths, string? workspaceId, ApiClient api)
    {
        if (!Accept(workspaceId, api)) return;
        foreach (var path in paths.Where(File.Exists))
        {
            var (bitmap, width, height) = ImageOf(path);
            Start(new UploadItem
            {
                Path = path, Name = System.IO.Path.GetFileName(path), MimeType = MimeTypes.Of(path),
                Size = new FileInfo(path).Length, Width = width, Height = height, Preview = bitmap,
            });
        }
    }

    /// <summary>A pasted image: saved as a PNG in the temp folder, then uploaded like a file.</summary>
    public void AddImage(Bitmap image, string? workspaceId, ApiClient api)
    {
        if (!Accept(workspaceId, api)) return;
        var path = Path.Combine(Path.GetTempPath(), $"Pasted image {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");
        image.Save(path);
        Start(new UploadItem
        {
            Path = path, Name = System.IO.Path.GetFileName(path), MimeType = "image/png", Size = new FileInfo(path).Length,
            Width = image.PixelSize.Width, Height = image.PixelSize.Height, Preview = image,
        });
    }

    public void Retry(UploadItem item)
    {
        if (item.State is UploadState.Failed or UploadState.Cancelled) _ = Upload(item);
    }

    public void Remove(UploadItem item)
    {
        item.Cancel?.Cancel();
        lock (items) items.Remove(item);
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (items)
        {
            foreach (var i in items) i.Cancel?.Cancel();
            items.Clear();
        }
        Error = null;
        Changed?.Invoke();
    }

    bool Accept(string? ws, ApiClient client)
    {
        Error = ws == null ? "Files can’t be sent here." : null;
        if (ws == null) { Changed?.Invoke(); return false; }
        workspaceId = ws;
        api = client;
        return true;
    }

    void Start(UploadItem item)
    {
        lock (items) items.Add(item);
        _ = Upload(item);
    }

    async Task Upload(UploadItem item)
    {
        var cancel = item.Cancel = new CancellationTokenSource();
        item.Error = null;
        item.Progress = 0;
        item.State = UploadState.Uploading;
        Changed?.Invoke();
        try
        {
            var ticket = await api!.ReserveUpload(workspaceId!, item.Name, item.MimeType, item.Size, item.Width, item.Height);
            await using (var file = File.OpenRead(item.Path))
            {
                // Progress redraws the chip only every 5 %, not for each 80 KB written.
                var shown = 0.0;
                var progress = new Progress<double>(p =>
                {
                    item.Progress = p;
                    if (p - shown < 0.05 && p < 1) return;
                    shown = p;
                    Changed?.Invoke();
                });
                await api.Upload(file, item.Size, new Uri(ticket.UploadUrl),
                    ticket.Headers ?? new Dictionary<string, string> { ["Content-Type"] = item.MimeType }, progress, cancel.Token);
            }
            cancel.Token.ThrowIfCancellationRequested();
            item.Attachment = ticket.Attachment;
            item.State = UploadState.Done;
        }
        catch (Exception) when (cancel.IsCancellationRequested) { item.State = UploadState.Cancelled; }
        catch (Exception ex)
        {
            item.Error = ex.Message;
            item.State = UploadState.Failed;
        }
        Changed?.Invoke();
    }

    /// <summary>Size and a thumbnail for images; nothing for other files or what will not decode.</summary>
    static (Bitmap?, int?, int?) ImageOf(string path)
    {
        if (!MimeTypes.Of(path).StartsWith("image/")) return (null, null, null);
        try
        {
            var bmp = new Bitmap(path);
            return (bmp, bmp.PixelSize.Width, bmp.PixelSize.Height);
        }
        catch { return (null, null, null); }
    }
}
