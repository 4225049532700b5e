/*
 * The kinds of presentation schema. Content is the zero value and the attribute's default.
 */
namespace Sage.Integration.Presentation.Model
{
    public enum PresentationSchemaType
    {
        Content,
        Alternate,
        Undefined,
        Request,
        Response,
        Edit,
        Summary
    }
}
