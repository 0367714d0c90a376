// Stand-in for the NNTP client library that GetHeaders uses, which no package registry serves:
// written from GetHeaders' own calls, not from any published copy of that library.
namespace NntpClientLib
{
    /// <summary>
    /// The newsgroup selected by GROUP: the numbers of its first and last articles.
    /// </summary>
    public class NewsgroupHeader
    {
        public long FirstArticleId { get; set; }
        public long LastArticleId { get; set; }
    }
}
