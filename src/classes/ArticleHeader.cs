/*
 * Turns one header dictionary from the NNTP client into a record and writes it as the
 * tab-separated line stored in the data file. Equality, ordering and hashing all use the article
 * id alone.
 */
using System;
using System.Globalization;
using NntpClientLib;

namespace GetHeaders.classes
{
    public class ArticleHeader : IComparable<ArticleHeader>, IEquatable<ArticleHeader>
    {
        public string m_subject;
        public string m_from;
        public DateTime m_date;
        public string m_messageId;
        public string m_xref;
        public long m_articleId = -1;
        public long m_bytes = -1;

        public ArticleHeader(ArticleHeadersDictionary head)
        {
            // Each field takes the first value of its key. Article-ID and Bytes must parse as
            // integers, or Int64.Parse throws.
            m_subject = head["Subject"][0];
            m_from = head["From"][0];
            m_messageId = head["Message-ID"][0];
            m_articleId = Int64.Parse(head["Article-ID"][0]);
            m_bytes = Int64.Parse(head["Bytes"][0]);
            // Dates with a time zone are converted to UTC, which ToString writes.
            bool dateCheck = DateTime.TryParse(head["Date"][0], CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal, out m_date);
            if (!dateCheck)
            {
                var tempstring = head["Date"][0];
                // The fallback drops everything from the last space onward and parses again. With
                // no space, Math.Max gives an empty string, the parse fails, and the exception
                // below is thrown.
                tempstring = tempstring.Substring(0, Math.Max(0, tempstring.LastIndexOf(' ')));
                dateCheck = DateTime.TryParse(tempstring, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal, out m_date);
                if (!dateCheck)
                {
                    throw new Exception("Invalid Date String in Header : " + head["Date"][0]);
                }
            }
        }

        public override string ToString()
        {
            // Column order matters because Program reads the id from the first column and the date
            // from the second. The last column is always the literal 0.
            return m_articleId 
                + "\t" + m_date.ToString("u") 
                + "\t" + m_subject 
                + "\t" + m_from 
                + "\t" + m_messageId
                + "\t" + m_bytes
                + "\t0";
        }

        public bool Equals(ArticleHeader obj)
        {
            if (m_articleId == obj.m_articleId)
                return true;
            else
                return false;
        }

        public int CompareTo(ArticleHeader obj)
        {
            return m_articleId.CompareTo(obj.m_articleId);
        }

        public override int GetHashCode()
        {
            return m_articleId.GetHashCode();
        }
    }
}
