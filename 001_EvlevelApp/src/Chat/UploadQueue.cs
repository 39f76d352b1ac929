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
