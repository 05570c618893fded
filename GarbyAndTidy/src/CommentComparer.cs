namespace GarbyAndTidy;

/// <summary>
/// Two comments are the same when their Id is, so a merge of cached and fetched comments keeps one
/// of each.
/// </summary>
public class CommentComparer : IEqualityComparer<TicketCommentViewModel>
{
    public bool Equals(TicketCommentViewModel? x, TicketCommentViewModel? y) => x?.Id == y?.Id;

    public int GetHashCode(TicketCommentViewModel obj) => obj.Id?.GetHashCode() ?? 0;
}
