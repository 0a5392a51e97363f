// Small working replacement for SimpleLucene, which no registry serves: only the members that
// LuceneBuild calls, written on Lucene.Net 4.8.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;
using SimpleLucene.IndexManagement;

namespace SimpleLucene
{
    public interface IIndexDefinition<T>
    {
        Document Convert(T entity);
        Term GetIndex(T entity);
    }

    public interface IIndexWriter
    {
        IndexOptions IndexOptions { get; }
        IndexWriter Create();
    }

    public interface IIndexService : IDisposable
    {
        IIndexWriter IndexWriter { get; }
    }

    public class IndexLocation
    {
        private readonly DirectoryInfo directory;

        public IndexLocation(DirectoryInfo directory)
        {
            this.directory = directory;
        }

        public DirectoryInfo GetDirectory()
        {
            return directory;
        }
    }

    public class IndexOptions
    {
        public IndexLocation IndexLocation { get; set; }
        public bool RecreateIndex { get; set; }
    }
}

namespace SimpleLucene.IndexManagement
{
    public interface IIndexTask
    {
        IndexOptions IndexOptions { get; }
        void Execute(IIndexService indexService);
    }

    public class IndexQueue
    {
        public static readonly IndexQueue Instance = new IndexQueue();

        private readonly ConcurrentQueue<IIndexTask> tasks = new ConcurrentQueue<IIndexTask>();

        public void Queue(IIndexTask task)
        {
            tasks.Enqueue(task);
        }

        public bool TryDequeue(out IIndexTask task)
        {
            return tasks.TryDequeue(out task);
        }
    }
}

namespace SimpleLucene.Impl
{
    // Opens the index in a folder and adds to it; creates it when recreateIndex is set or none is there.
    public class DirectoryIndexWriter : IIndexWriter
    {
        public DirectoryIndexWriter(DirectoryInfo directory, bool recreateIndex)
        {
            IndexOptions = new IndexOptions { IndexLocation = new IndexLocation(directory), RecreateIndex = recreateIndex };
        }

        public IndexOptions IndexOptions { get; private set; }

        public IndexWriter Create()
        {
            var config = new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48));
            config.OpenMode = IndexOptions.RecreateIndex ? OpenMode.CREATE : OpenMode.CREATE_OR_APPEND;
            return new IndexWriter(FSDirectory.Open(IndexOptions.IndexLocation.GetDirectory()), config);
        }
    }

    public class IndexService : IIndexService
    {
        private readonly IndexWriter writer;

        public IndexService(IIndexWriter indexWriter)
        {
            IndexWriter = indexWriter;
            writer = indexWriter.Create();
        }

        public IIndexWriter IndexWriter { get; private set; }

        // Each entity replaces the document that has its index term, so reindexing does not duplicate it.
        public void IndexEntities<T>(IEnumerable<T> entities, IIndexDefinition<T> definition)
        {
            foreach (var entity in entities)
                writer.UpdateDocument(definition.GetIndex(entity), definition.Convert(entity));
        }

        public void Dispose()
        {
            writer.Commit();
            writer.Dispose();
        }
    }

    public static class IndexServiceExtensions
    {
        // The service whose writer has these options: the same folder and the same RecreateIndex.
        public static IIndexService WithOptions(this IEnumerable<IIndexService> services, IndexOptions options)
        {
            return services.FirstOrDefault(s => s.IndexWriter.IndexOptions.RecreateIndex == options.RecreateIndex
                && s.IndexWriter.IndexOptions.IndexLocation.GetDirectory().FullName == options.IndexLocation.GetDirectory().FullName);
        }
    }
}
