// Stands in for the expression engine library's environment: the record fields the engine hands
// to a function.
namespace Sage.Expressions
{
    public interface IExpressionEnvironment
    {
        IExpressionFields Fields { get; }
    }

    public interface IExpressionFields
    {
        IExpressionField this[string name] { get; }
    }

    public interface IExpressionField
    {
        object Value { get; }
    }
}
