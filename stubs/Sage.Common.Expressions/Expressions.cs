// Stand-in for the outside Sage.Common.Expressions library: the where/predicate expressions of the
// service's URLs (field comparisons joined by and/or), parsed and evaluated against an object.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Sage.Common.Expressions
{
    public interface IExpressionEnvironment
    {
        object GetFieldValue(string name);
    }

    public interface IExpression
    {
        IList<IExpression> Children { get; }
        object Evaluate(IExpressionEnvironment environment);
    }

    public interface IEqualityExpression : IExpression
    {
        IExpression Lhs { get; }
        IExpression Rhs { get; }
    }

    public interface IFieldExpression : IExpression
    {
        string FieldName { get; }
    }

    public abstract class Expression : IExpression
    {
        readonly List<IExpression> _oChildren = new List<IExpression>();
        public IList<IExpression> Children { get { return _oChildren; } }
        public abstract object Evaluate(IExpressionEnvironment environment);

        /// <summary>Parses a where clause or path predicate, e.g. <c>name eq 'x' and (a gt 1 or not b)</c>.</summary>
        public static IExpression Parse(string text)
        {
            Parser parser = new Parser(text);
            IExpression result = parser.ParseOr();
            if (parser.Token != null)
                throw new FormatException("Unexpected '" + parser.Token + "' in expression: " + text);
            return result;
        }

        class Parser
        {
            readonly string _strText;
            int _iPos;
            public string Token;
            bool _bLiteral;

            public Parser(string text) { _strText = text ?? ""; Next(); }

            void Next()
            {
                _bLiteral = false;
                while (_iPos < _strText.Length && Char.IsWhiteSpace(_strText[_iPos])) _iPos++;
                if (_iPos >= _strText.Length) { Token = null; return; }
                char c = _strText[_iPos];
                int start = _iPos;
                if (c == '\'' || c == '"')
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(c);
                    _iPos++;
                    while (_iPos < _strText.Length)
                    {
                        if (_strText[_iPos] == c)
                        {
                            if (_iPos + 1 < _strText.Length && _strText[_iPos + 1] == c) { sb.Append(c); _iPos += 2; continue; }
                            break;
                        }
                        sb.Append(_strText[_iPos++]);
                    }
                    if (_iPos >= _strText.Length) throw new FormatException("Unterminated string in expression: " + _strText);
                    _iPos++;
                    Token = sb.Append(c).ToString();
                    _bLiteral = true;
                    return;
                }
                if (c == '(' || c == ')' || c == ',') { _iPos++; Token = c.ToString(); return; }
                while (_iPos < _strText.Length && !Char.IsWhiteSpace(_strText[_iPos]) && "()',\"".IndexOf(_strText[_iPos]) < 0) _iPos++;
                Token = _strText.Substring(start, _iPos - start);
            }

            bool IsKeyword(string keyword)
            {
                return !_bLiteral && Token != null && String.Equals(Token, keyword, StringComparison.OrdinalIgnoreCase);
            }

            public IExpression ParseOr()
            {
                IExpression lhs = ParseAnd();
                while (IsKeyword("or")) { Next(); lhs = new LogicalExpression(false, lhs, ParseAnd()); }
                return lhs;
            }

            IExpression ParseAnd()
            {
                IExpression lhs = ParseNot();
                while (IsKeyword("and")) { Next(); lhs = new LogicalExpression(true, lhs, ParseNot()); }
                return lhs;
            }

            IExpression ParseNot()
            {
                if (IsKeyword("not")) { Next(); return new NotExpression(ParseNot()); }
                IExpression lhs = ParsePrimary();
                foreach (string op in ComparisonExpression.Operators)
                    if (IsKeyword(op))
                    {
                        Next();
                        IExpression rhs = ParsePrimary();
                        return op == "eq" ? new EqualityExpression(lhs, rhs) : (IExpression)new ComparisonExpression(op, lhs, rhs);
                    }
                return lhs;
            }

            IExpression ParsePrimary()
            {
                if (Token == null) throw new FormatException("Incomplete expression: " + _strText);
                string token = Token;
                bool literal = _bLiteral;
                Next();
                if (literal) return new StringLiteralExpression(token);
                if (token == "(")
                {
                    IExpression inner = ParseOr();
                    if (Token != ")") throw new FormatException("Missing ')' in expression: " + _strText);
                    Next();
                    return inner;
                }
                decimal number;
                if (Decimal.TryParse(token, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
                    return new NumericLiteralExpression(number);
                if (String.Equals(token, "true", StringComparison.OrdinalIgnoreCase)) return new ConstantExpression(true);
                if (String.Equals(token, "false", StringComparison.OrdinalIgnoreCase)) return new ConstantExpression(false);
                if (String.Equals(token, "null", StringComparison.OrdinalIgnoreCase)) return new ConstantExpression(null);
                return new FieldExpression(token);
            }
        }

        internal static int Compare(object a, object b)
        {
            if (a == null || b == null) return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            // an enumeration compares by value with a name or number of the same enumeration
            if (a is Enum && !(b is Enum)) b = ToEnum(a.GetType(), b);
            if (b is Enum && !(a is Enum)) a = ToEnum(b.GetType(), a);
            if (a is Enum && b is Enum && a.GetType() == b.GetType())
                return Convert.ToInt64(a).CompareTo(Convert.ToInt64(b));
            if (a is string || b is string || a is Enum || b is Enum)
                return String.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            if (a is IConvertible && b is IConvertible && !(a is DateTime) && !(b is DateTime) && !(a is bool) && !(b is bool))
                return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
            return Comparer<object>.Default.Compare(a, b);
        }

        static object ToEnum(Type type, object value)
        {
            try { return value is string ? Enum.Parse(type, (string)value, true) : Enum.ToObject(type, value); }
            catch (ArgumentException) { return value; }
        }
    }

    public class FieldExpression : Expression, IFieldExpression
    {
        public FieldExpression(string fieldName) { FieldName = fieldName; }
        public string FieldName { get; private set; }
        public override object Evaluate(IExpressionEnvironment environment) { return environment.GetFieldValue(FieldName); }
        public override string ToString() { return FieldName; }
    }

    public class StringLiteralExpression : Expression
    {
        readonly string _strText;
        /// <param name="text">The literal as written, quotes included.</param>
        public StringLiteralExpression(string text) { _strText = text; }
        public string Value
        {
            get
            {
                char quote = _strText[0];
                return _strText.Substring(1, _strText.Length - 2).Replace(new string(quote, 2), quote.ToString());
            }
        }
        public override object Evaluate(IExpressionEnvironment environment) { return Value; }
        public override string ToString() { return _strText; }
    }

    public class NumericLiteralExpression : Expression
    {
        public NumericLiteralExpression(decimal value) { Value = value; }
        public decimal Value { get; private set; }
        public override object Evaluate(IExpressionEnvironment environment) { return Value; }
        public override string ToString() { return Value.ToString(CultureInfo.InvariantCulture); }
    }

    class ConstantExpression : Expression
    {
        readonly object _oValue;
        public ConstantExpression(object value) { _oValue = value; }
        public override object Evaluate(IExpressionEnvironment environment) { return _oValue; }
    }

    public class ComparisonExpression : Expression
    {
        internal static readonly string[] Operators = { "eq", "ne", "lt", "le", "gt", "ge" };
        readonly string _strOperator;
        public ComparisonExpression(string op, IExpression lhs, IExpression rhs)
        {
            _strOperator = op;
            Children.Add(lhs);
            Children.Add(rhs);
        }
        public IExpression Lhs { get { return Children[0]; } }
        public IExpression Rhs { get { return Children[1]; } }
        public override object Evaluate(IExpressionEnvironment environment)
        {
            int c = Compare(Lhs.Evaluate(environment), Rhs.Evaluate(environment));
            switch (_strOperator)
            {
                case "eq": return c == 0;
                case "ne": return c != 0;
                case "lt": return c < 0;
                case "le": return c <= 0;
                case "gt": return c > 0;
                default: return c >= 0;
            }
        }
        public override string ToString() { return Lhs + " " + _strOperator + " " + Rhs; }
    }

    public class EqualityExpression : ComparisonExpression, IEqualityExpression
    {
        public EqualityExpression(IExpression lhs, IExpression rhs) : base("eq", lhs, rhs) { }
    }

    class LogicalExpression : Expression
    {
        readonly bool _bAnd;
        public LogicalExpression(bool and, IExpression lhs, IExpression rhs) { _bAnd = and; Children.Add(lhs); Children.Add(rhs); }
        public override object Evaluate(IExpressionEnvironment environment)
        {
            bool lhs = true.Equals(Children[0].Evaluate(environment));
            if (_bAnd ? !lhs : lhs) return lhs;
            return true.Equals(Children[1].Evaluate(environment));
        }
    }

    class NotExpression : Expression
    {
        public NotExpression(IExpression operand) { Children.Add(operand); }
        public override object Evaluate(IExpressionEnvironment environment) { return !true.Equals(Children[0].Evaluate(environment)); }
    }

    /// <summary>Reads fields as the public properties (or fields) of an object, names matched without case.</summary>
    public class InstanceExpressionEnvironment : IExpressionEnvironment
    {
        readonly object _oInstance;
        public InstanceExpressionEnvironment(object instance) { _oInstance = instance; }

        public object GetFieldValue(string name)
        {
            object current = _oInstance;
            foreach (string part in name.Split('.', '/'))
            {
                if (current == null) return null;
                const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
                PropertyInfo property = current.GetType().GetProperty(part, flags);
                if (property != null) { current = property.GetValue(current, null); continue; }
                FieldInfo field = current.GetType().GetField(part, flags);
                if (field == null) throw new ArgumentException("Unknown field '" + name + "'");
                current = field.GetValue(current);
            }
            return current;
        }
    }
}
