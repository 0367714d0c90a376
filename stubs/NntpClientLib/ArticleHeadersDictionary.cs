// Stand-in for the NNTP client library that GetHeaders uses, which no package registry serves:
// written from GetHeaders' own calls, not from any published copy of that library.
using System;
using System.Collections.Generic;

namespace NntpClientLib
{
    /// <summary>
    /// The headers of one article: each header name, matched without regard to case, with the list
    /// of its values.
    /// </summary>
    public class ArticleHeadersDictionary : Dictionary<string, List<string>>
    {
        public ArticleHeadersDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Adds one value under a header name, after any values it already has.
        /// </summary>
        public void AddHeader(string name, string value)
        {
            if (!TryGetValue(name, out var values))
            {
                values = new List<string>();
                this[name] = values;
            }
            values.Add(value);
        }
    }
}
