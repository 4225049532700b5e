/*
 * One operation of an SDataRequest: its verb and the body it sends (a feed entry, a feed, text,
 * attached files) with the media type and ETag that go with it.
 */
namespace Sage.Integration.Client
{
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using Sage.Common.Syndication;
  using Sage.Integration.Messaging.Model;

  public class RequestOperation
  {
    private RequestVerb _eVerb;
    /// <summary>
    /// New operations send Atom unless MediaType is changed; TextEncoding, by contrast, starts at
    /// its enum's default value.
    /// </summary>
    private MediaType _eMediaType = MediaType.Atom;
    private string _strETag;
    /// <summary>
    /// Created with the operation and exposed without a setter, so Files is never null and callers
    /// attach files by adding to this list.
    /// </summary>
    private IList<AttachedFile> _oFiles = new List<AttachedFile>();
    private FeedEntry _oFeedEntry;
    private IFeed _oFeed;
    private string _strText;
    private TextEncoding _eTextEncoding;

    /// <summary>
    /// A bare operation is a Read, which GetVerbName turns into GET.
    /// </summary>
    public RequestOperation() : this(RequestVerb.Read) { }

    public RequestOperation(RequestVerb verb)
    {
      _eVerb = verb;
    }

    /// <summary>
    /// Chains to the verb constructor, so only the verb and the entry are set; Feed and Text stay
    /// null.
    /// </summary>
    public RequestOperation(RequestVerb verb, FeedEntry feedEntry) : this(verb)
    {
      _oFeedEntry = feedEntry;
    }

    public RequestOperation(RequestVerb verb, IFeed feed) : this(verb)
    {
      _oFeed = feed;
    }

    public RequestVerb Verb
    {
      get { return _eVerb; }
      set { _eVerb = value; }
    }

    public MediaType MediaType
    {
      get { return _eMediaType; }
      set { _eMediaType = value; }
    }

    public string ETag
    {
      get { return _strETag; }
      set { _strETag = value; }
    }

    public IList<AttachedFile> Files
    {
      get { return _oFiles; }
    }

    public FeedEntry FeedEntry
    {
      get { return _oFeedEntry; }
      set { _oFeedEntry = value; }
    }

    public IFeed Feed
    {
      get { return _oFeed; }
      set { _oFeed = value; }
    }

    public string Text
    {
      get { return _strText; }
      set { _strText = value; }
    }

    public TextEncoding TextEncoding
    {
      get { return _eTextEncoding; }
      set { _eTextEncoding = value; }
    }

    /// <summary>
    /// The HTTP method that carries the verb.
    /// </summary>
    public static string GetVerbName(RequestVerb verb)
    {
      // Read, and any verb not listed below, maps to GET; for example Create gives POST and Update
      // gives PUT.
      switch (verb)
      {
      case RequestVerb.Create:
        return "POST";
      case RequestVerb.Update:
        return "PUT";
      case RequestVerb.Delete:
        return "DELETE";
      case RequestVerb.HEAD:
        return "HEAD";
      case RequestVerb.Options:
        return "OPTIONS";
      default:
        return "GET";
      }
    }
  }

  public class RequestOperationCollection : Collection<RequestOperation>
  {
  }
}
