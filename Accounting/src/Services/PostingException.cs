namespace Accounting.Services;

public sealed partial class PostingException
{
    /// <summary>Every reason the voucher cannot be posted; the message joins them.</summary>
    public PostingException(IEnumerable<string> problems) : base(string.Join(" ", problems))
    {
        Problems = problems.ToList();
    }
}
