using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Evlevel.Core;

namespace Evlevel.App.ViewModels;

/// <summary>Notifies-able channel row; mirrors one core Channel.</summary>
public sealed partial class ChannelItem : ObservableObject
{
    public ChannelItem(Channel model)
    {
        Model = model;
        title = "";
        presence = "offline";
    }

    public Channel Model { get; private set; }
    public string Id => Model.Id;
    public bool Loud => Unread > 0 && !Muted;
    public bool ShowMentionBadge => Mentions > 0;
    /// <summary>
    /// A mention badge takes precedence; for example, Unread 3 with Mentions 0, not muted, in a DM
    /// shows this badge.
    /// </summary>
    public bool ShowUnreadBadge => Mentions == 0 && Loud && (Model.IsDm || Model.IsApp);
    public string Icon => Model.Kind switch { "private" => "lock", "public" => "hash", _ => "users" };
    public bool IsPersonDm => Model.IsDm && Model.MemberIds.Count <= 2;
    public bool IsGroupDm => Model.IsDm && Model.MemberIds.Count > 2;

    public void Replace(Channel c)
    {
        Model = c;
        OnPropertyChanged(nameof(Model));
        // Icon, the DM kinds and the unread badge are computed from the model, so they must be
        // re-raised when it is replaced.
        OnPropertyChanged(nameof(Icon));
        OnPropertyChanged(nameof(IsPersonDm));
        OnPropertyChanged(nameof(IsGroupDm));
        Badges();
    }

    private void Badges()
    {
        OnPropertyChanged(nameof(Loud));
        OnPropertyChanged(nameof(ShowMentionBadge));
        OnPropertyChanged(nameof(ShowUnreadBadge));
    }

    [ObservableProperty] private string title;
    [ObservableProperty] private int unread;
    [ObservableProperty] private int mentions;
    [ObservableProperty] private bool muted;
    [ObservableProperty] private string statusEmoji = null!;
    [ObservableProperty] private string partnerId = null!;
    [ObservableProperty] private string presence;

    /// <summary>
    /// Loud and both badge flags are computed from Unread, Mentions and Muted, so a change to any
    /// of them re-raises all three.
    /// </summary>
    partial void OnUnreadChanged(int value) => Badges();
    partial void OnMentionsChanged(int value) => Badges();
    partial void OnMutedChanged(bool value) => Badges();
}

/// <summary>One timeline row; mirrors one core Message.</summary>
public sealed partial class MessageItem : ObservableObject
{
    public MessageItem(Message model) => Model = model;

    public Message Model { get; private set; }
    public string Id => Model.Id;

    public void Replace(Message m)
    {
        Model = m;
        OnPropertyChanged(nameof(Model));
        // An empty property name tells bindings that every property changed, so anything read
        // through Model refreshes after a swap.
        OnPropertyChanged(string.Empty);
    }

    [ObservableProperty] private bool compact;
    [ObservableProperty] private string dayLabel = null!;
    [ObservableProperty] private bool isFirstNew;
    [ObservableProperty] private bool failed;
    [ObservableProperty] private bool highlighted;
}
