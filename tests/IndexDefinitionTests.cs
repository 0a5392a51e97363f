/*
 * Checks Program.IndexDefinition on its own and through the SimpleLucene service with Lucene.Net,
 * with no database. One test reads the fields that Convert builds from a listing row. The other
 * writes listings into a fresh folder twice and searches them by price. Together they show that a
 * price string becomes a number and that the id term keeps a listing to one document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using SimpleLucene.Impl;
using Xunit;

namespace LuceneBuild.Tests
{
    public class IndexDefinitionTests
    {
        /// <summary>
        /// Builds a listing row keyed by column name, in which only id, price and region_state_id
        /// vary; updated is never a date, so every conversion meets that case.
        /// </summary>
        static Dictionary<string, string> Listing(string id, string price, string regionStateId)
        {
            return new Dictionary<string, string>
            {
                { "abbreviated", "NY" }, { "id", id }, { "mls_id", "MLS" + id }, { "address", "12 Main St" },
                { "agent_url", "http://agent.example" }, { "region_state_id", regionStateId }, { "region_zip_id", "0" },
                { "listing_type_id", "7" }, { "price", price }, { "updated", "not a date" },
            };
        }

        [Fact]
        public void Convert_builds_content_regionids_regiontext_and_a_zero_date_for_bad_updated()
        {
            var definition = new Program.IndexDefinition();
            var doc = definition.Convert(Listing("1", "$1,250,000", "3"));

            // Content holds abbreviated, id, mls_id, address, price and updated, each followed by
            // " . "; agent_url, the region ids and listing_type_id are left out.
            Assert.Equal("NY . 1 . MLS1 . 12 Main St . $1,250,000 . not a date . ", doc.Get("content"));
            Assert.Equal("3 ", doc.Get("regionids"));
            Assert.Equal("NY MLS1 12 Main St ", doc.Get("regiontext"));
            Assert.Equal("0001010100", doc.Get("updated"));
            // A region state id of 3 gives "3 " with a trailing space, while 0 gives "0" with
            // none.
            Assert.Equal("0", definition.Convert(Listing("2", "1", "0")).Get("regionids"));
        }

        [Fact]
        public void Prices_are_found_by_range_and_a_listing_written_twice_stays_one_document()
        {
            var folder = new DirectoryInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            var definition = new Program.IndexDefinition();
            // This id term is what IndexEntities hands to UpdateDocument, so writing id 1 again
            // replaces its document.
            Assert.Equal(new Term("id", "1"), definition.GetIndex(Listing("1", "", "0")));

            // The first service recreates the index and the second appends to it; each Dispose
            // commits, so the reader below sees both writes.
            using (var service = new IndexService(new DirectoryIndexWriter(folder, true)))
                service.IndexEntities(new[] { Listing("1", "$1,250,000", "0"), Listing("2", "n/a", "0") }, definition);
            using (var service = new IndexService(new DirectoryIndexWriter(folder, false)))
                service.IndexEntities(new[] { Listing("1", "$1,250,000", "0") }, definition);

            using (var reader = DirectoryReader.Open(FSDirectory.Open(folder)))
            {
                var searcher = new IndexSearcher(reader);
                // Gives the ids whose price equals the value exactly, as a single-precision range
                // with both ends included.
                Func<float, string> idsAt = price => string.Join(",", searcher
                    .Search(NumericRangeQuery.NewSingleRange("price", price, price, true, true), 10).ScoreDocs
                    .Select(hit => searcher.Doc(hit.Doc).Get("id")));
                // There are two documents, not three, because the second write of listing 1
                // replaced the first.
                Assert.Equal(2, reader.NumDocs);
                Assert.Equal("1", idsAt(1250000));
                // "n/a" is indexed as price 0, just as "$1,250,000" became 1250000.
                Assert.Equal("2", idsAt(0));
            }
            folder.Delete(true);
        }
    }
}
