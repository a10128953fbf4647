/*
 * Data contracts for news.json: NewsFeed wraps the list and each NewsItem is one entry, with every
 * field, the date included, kept as a string.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Updater.DataContractModels
{
    /// <summary>
    /// news.json: { "news": [ { "tag", "title", "content", "date", "imageUrl" } ] }.
    /// </summary>
    [DataContract]
    public class NewsFeed
    {
        /// <summary>
        /// A feed without a "news" member leaves News null, because the list has no initializer, so
        /// readers must expect null as well as empty.
        /// </summary>
        [DataMember(Name = "news")]
        public List<NewsItem> News { get; set; }
    }

    [DataContract]
    public class NewsItem
    {
        [DataMember(Name = "tag")]
        public string Tag { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "content")]
        public string Content { get; set; }

        [DataMember(Name = "date")]
        public string Date { get; set; }

        [DataMember(Name = "imageUrl")]
        public string ImageUrl { get; set; }
    }
}
