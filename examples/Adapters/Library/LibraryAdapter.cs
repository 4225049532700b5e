// The adapter writer's part for an object graph (ObjectAdapter): a catalog of authors and books held
// in memory, served as feeds under /sdata/library/catalog/Authors and /sdata/library/catalog/Books.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Sage.Common.Syndication;
using Sage.Integration.Adapter;
using Sage.Integration.Messaging.Model;
using Sage.Integration.ObjectAdapter;

namespace Examples.Adapters.Library
{
    [RequestPath("library")]
    [Description("Library (object adapter example)")]
    public class LibraryAdapter : ObjectAdapter
    {
        public LibraryAdapter()
        {
            Catalog catalog = new Catalog();
            catalog.Authors.Add(new Author { Id = "a1", Name = "Mary Shelley" });
            catalog.Books.Add(new Book { Id = "b1", Title = "Frankenstein", AuthorId = "a1", Year = 1818 });
            AddRootInstance("catalog", catalog);
        }

        /// <summary>
        /// GET /sdata/library/$endPoints: publishes the library as a web site, which the registry
        /// merges into $system/registry/endpoints for the configuration tool.
        /// </summary>
        [EndPoints]
        public EndPointFeed GetEndPoints(IRequest request)
        {
            SDataUri uri = new SDataUri().BuildLocalPath(AdapterInstallation.GetApplicationPath(GetType()));
            EndPointFeed feed = new EndPointFeed();
            feed.Entries.Add(new EndPointEntry
            {
                Title = "Library",
                Description = AdapterInstallation.FindTitle(GetType()),
                EndPointType = EndPointType.WebSite,
                ApplicationName = uri.Product,
                Url = uri.Uri.ToString(),
                IsBrowsable = true
            });
            return feed;
        }
    }

    /// <summary>
    /// Lets installutil install the adapter (and uninstall it with /u).
    /// </summary>
    [RunInstaller(true)]
    public class LibraryAdapterInstaller : AdapterInstaller
    {
        public LibraryAdapterInstaller()
            : base(typeof(LibraryAdapter))
        {
        }
    }

    public class Catalog
    {
        public Catalog()
        {
            Authors = new AuthorList();
            Books = new BookShelf();
        }

        public AuthorList Authors { get; private set; }

        public BookShelf Books { get; private set; }
    }

    public class Author
    {
        [ObjectIdentifier]
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class Book
    {
        [ObjectIdentifier]
        public string Id { get; set; }

        public string Title { get; set; }

        public string AuthorId { get; set; }

        public int Year { get; set; }
    }

    /// <summary>
    /// Found by reflection: the string indexer reaches an author (null for none), Post/Put/Delete
    /// change the list.
    /// </summary>
    public class AuthorList : KeyedCollection<string, Author>
    {
        public new Author this[string id]
        {
            get { return Contains(id) ? base[id] : null; }
        }

        protected override string GetKeyForItem(Author item)
        {
            return item.Id;
        }

        public Author Post(Author author)
        {
            Add(author);
            return author;
        }

        public Author Put(Author author)
        {
            return author;
        }

        public void Delete(Author author)
        {
            Remove(author);
        }
    }

    /// <summary>
    /// Answers through ICollectionOperations: the service asks the shelf for items by key and
    /// hands it new, changed and removed books.
    /// </summary>
    public class BookShelf : ICollectionOperations, IEnumerable<Book>
    {
        private readonly Dictionary<string, Book> _oBooks = new Dictionary<string, Book>();

        public Book this[string id]
        {
            get { return _oBooks.TryGetValue(id, out Book book) ? book : null; }
        }

        public Book Add(Book book)
        {
            _oBooks[book.Id] = book;
            return book;
        }

        /// <summary>
        /// A service operation: POST .../Books/$service/Copy?id=b1&amp;newId=b9.
        /// </summary>
        public Book Copy(string id, string newId)
        {
            Book book = this[id];
            return Add(new Book { Id = newId, Title = book.Title, AuthorId = book.AuthorId, Year = book.Year });
        }

        public object GetItem(IRequestContext context, string item)
        {
            return this[item.Trim('\'')];
        }

        public object CreateItem(IRequestContext context)
        {
            return new Book();
        }

        public object AddItem(IRequestContext context, object instance)
        {
            return Add((Book)instance);
        }

        public object UpdateItem(IRequestContext context, object instance)
        {
            return instance;
        }

        public void RemoveItem(IRequestContext context, object instance)
        {
            _oBooks.Remove(((Book)instance).Id);
        }

        public IEnumerator<Book> GetEnumerator()
        {
            return _oBooks.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
