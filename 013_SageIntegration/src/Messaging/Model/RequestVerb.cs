namespace Sage.Integration.Messaging.Model
{
  using System.Xml.Serialization;
  //
  // Summary:
  //   HTTP verb being used in the method.
  public enum RequestVerb
  {
    //
    // Summary:
    //   The GET method means retrieve whatever information (in the form of an
    //   entity) is identified by the Request-URI. If the Request-URI refers
    //   to a data-producing process, it is the produced data which shall be
    //   returned as the entity in the response, not the source text of the
    //   process, unless that text happens to be the output of the process.
    [XmlEnum("get")]
    GET,

    //
    // Summary:
    //   The PUT method requests that the enclosed entity be stored under the supplied
    //   Request-URI. If the Request-URI refers to an already existing resource, the 
    //   enclosed entity SHOULD be considered as a modified version of the one residing
    //   on the origin server. If the Request-URI does not point to an existing resource,
    //   and that URI is capable of being defined as a new resource by the requesting user
    //   agent, the origin server can create the resource with that URI.
    [XmlEnum("put")]
    PUT,

    //
    // Summary:
    //   The POST method is used to request that the origin server accept the entity
    //   enclosed in the request as a new subordinate of the resource identified by
    //   the Request-URI in the Request-Line.
    [XmlEnum("post")]
    POST,

    //
    // Summary:
    //   The DELETE method requests that the origin server delete the resource identified
    //   by the Request-URI. This method MAY be overridden by human intervention (or other
    //   means) on the origin server. The client cannot be guaranteed that the operation
    //   has been carried out, even if the status code returned from the origin server indicates
    //   that the action has been completed successfully.
    [XmlEnum("delete")]
    DELETE,

    //
    // Summary:
    //   The HEAD method is identical to the GET method except that the server MUST NOT return
    //   a messagebody in the response. The metainformation contained in the HTTP headers
    //   in response to a HEAD request SHOULD be identical to the information sent in
    //   response to a GET request. This method can be used for obtaining metainformation
    //   about the entity implied by the request without transferring the entity-body
    //   itself. This method is often used for testing hypertext links for validity, accessibility,
    //   and recent modification.
    [XmlEnum("head")]
    HEAD,

    //
    // Summary:
    //   The OPTIONS method asks which communication options the resource supports.
    [XmlEnum("options")]
    Options,

    //
    // Summary:
    //   No verb has been set yet.
    [XmlEnum("none")]
    None,

    //
    // Summary:
    //   Other names the callers use for the same verbs (one value each, so they compare equal).
    [XmlIgnore] Get = GET,
    [XmlIgnore] Read = GET,
    [XmlIgnore] Query = GET,
    [XmlIgnore] Put = PUT,
    [XmlIgnore] Update = PUT,
    [XmlIgnore] Post = POST,
    [XmlIgnore] Create = POST,
    [XmlIgnore] Delete = DELETE,
  };
};
