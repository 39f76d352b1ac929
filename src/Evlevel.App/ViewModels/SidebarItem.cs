/*
 * Sidebar entries as nested sealed records: six fixed destinations, plus board and channel entries
 * carrying an Id.
 */
namespace Evlevel.App.ViewModels;

public abstract record SidebarItem
{
    public sealed record Home            : SidebarItem;
    public sealed record Activity        : SidebarItem;
    public sealed record Search          : SidebarItem;
    public sealed record Saved           : SidebarItem;
    public sealed record Releases        : SidebarItem;
    public sealed record Epics           : SidebarItem;
    /// <summary>
    /// Record value equality makes two BoardItem instances with the same Id compare equal.
    /// </summary>
    public sealed record BoardItem(string Id)   : SidebarItem;
    public sealed record ChannelItem(string Id) : SidebarItem;
}
