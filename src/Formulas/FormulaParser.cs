using System.Globalization;
using SpreadsheetEditor.Controls.Models;

namespace SpreadsheetEditor.Controls.Formulas
{
    /// <summary>Any formula text that doesn't parse; the cell shows <see cref="Error"/>.</summary>
    internal sealed class FormulaParseException : Exception
    {
        public FormulaParseException(string message) : base(message) { }
        public string Error => "#ERROR!";
    }

    /// <summary>
    /// Parses a formula body (the text after "=") or a defined name's target into a
    /// <see cref="FormulaNode"/> tree, by recursive descent with one step per precedence level.
    /// </summary>
    internal sealed class FormulaParser
    {
        /// <summary>
        /// Binary operators from loosest to tightest, all left-associative. Two-character operators
        /// come first so that "&lt;=" is not read as "&lt;".
        /// </summary>
        private static readonly string[][] BinaryLevels =
        [
            ["<>", "<=", ">=", "=", "<", ">"],
            ["&"],
            ["+", "-"],
            ["*", "/"],
            ["^"],
        ];

        private readonly string text;
        private int pos;

        private FormulaParser(string text) => this.text = text;

        public static FormulaNode Parse(string body)
        {
            var parser = new FormulaParser(body);
            var node = parser.ParseBinary(0);
            parser.SkipSpaces();
            if (parser.pos < body.Length)
                throw new FormulaParseException($"Unexpected '{body[parser.pos]}' at {parser.pos}.");
            return node;
        }

        private FormulaNode ParseBinary(int level)
        {
            if (level == BinaryLevels.Length)
                return ParseUnary();
            var left = ParseBinary(level + 1);
            while (TryOperator(BinaryLevels[level]) is { } op)
                left = new BinaryNode(op, left, ParseBinary(level + 1));
            return left;
        }

        /// <summary>Unary signs bind looser than a postfix %, so -50% is -(50%).</summary>
        private FormulaNode ParseUnary()
        {
            if (TryOperator(["-", "+"]) is { } op)
                return new UnaryNode(op, ParseUnary());
            var node = ParsePrimary();
            while (TryOperator(["%"]) is not null)
                node = new PercentNode(node);
            return node;
        }

        private FormulaNode ParsePrimary()
        {
            SkipSpaces();
            if (pos == text.Length)
                throw new FormulaParseException("The formula ends too early.");
            var c = text[pos];
            if (c == '(')
            {
                pos++;
                var inner = ParseBinary(0);
                Expect(")");
                return inner;
            }
            if (c == '"')
                return new TextNode(ReadString());
            if (char.IsAsciiDigit(c) || c == '.')
                return new NumberNode(ReadNumber());
            if (char.IsLetter(c) || c is '_' or '$')
                return ParseName();
            throw new FormulaParseException($"Unexpected '{c}' at {pos}.");
        }

        /// <summary>
        /// A name followed by "(" is a function call; otherwise it is a cell, a range, TRUE or
        /// FALSE, or else a defined name.
        /// </summary>
        private FormulaNode ParseName()
        {
            var name = ReadIdentifier();
            if (TryOperator(["("]) is not null)
                return new FunctionNode(name, ParseArguments());
            if (TryCell(name) is { } from)
            {
                if (TryOperator([":"]) is null)
                    return new CellNode(from);
                SkipSpaces();
                var to = TryCell(ReadIdentifier()) ?? throw new FormulaParseException("A range needs a cell after ':'.");
                return new RangeNode(from, to);
            }
            if (bool.TryParse(name, out var b))
                return new BoolNode(b);
            if (name.Contains('$'))
                throw new FormulaParseException($"'{name}' is not a cell.");
            return new NameNode(name);
        }

        private List<FormulaNode> ParseArguments()
        {
            var args = new List<FormulaNode>();
            if (TryOperator([")"]) is not null)
                return args;
            do args.Add(ParseBinary(0));
            while (TryOperator([","]) is not null);
            Expect(")");
            return args;
        }

        private string ReadIdentifier()
        {
            var start = pos;
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] is '_' or '.' or '$'))
                pos++;
            return text[start..pos];
        }

        /// <summary>An A1 reference such as b2 or $B$2, or null when the text isn't one.</summary>
        private static CellAddress? TryCell(string name)
            => CellRange.TryParse(name, out var range) ? new CellAddress(range.Row, range.Column) : null;

        /// <summary>A quoted string, in which "" stands for one quote.</summary>
        private string ReadString()
        {
            var start = ++pos;
            while (true)
            {
                var end = text.IndexOf('"', pos);
                if (end < 0)
                    throw new FormulaParseException("A string is not closed.");
                pos = end + 1;
                if (pos < text.Length && text[pos] == '"')
                {
                    pos++;
                    continue;
                }
                return text[start..end].Replace("\"\"", "\"");
            }
        }

        private double ReadNumber()
        {
            var start = pos;
            while (pos < text.Length && (char.IsAsciiDigit(text[pos]) || text[pos] == '.'))
                pos++;
            // An exponent is taken only with a digit after the e and its optional sign.
            if (pos < text.Length && text[pos] is 'e' or 'E')
            {
                var e = pos + 1;
                if (e < text.Length && text[e] is '+' or '-')
                    e++;
                if (e < text.Length && char.IsAsciiDigit(text[e]))
                {
                    pos = e;
                    while (pos < text.Length && char.IsAsciiDigit(text[pos]))
                        pos++;
                }
            }
            if (!double.TryParse(text.AsSpan(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                throw new FormulaParseException($"'{text[start..pos]}' is not a number.");
            return value;
        }

        private void Expect(string token)
        {
            if (TryOperator([token]) is null)
                throw new FormulaParseException($"Expected '{token}' at {pos}.");
        }

        /// <summary>Consumes and returns the first of the operators that stands next, after spaces.</summary>
        private string? TryOperator(string[] operators)
        {
            SkipSpaces();
            foreach (var op in operators)
            {
                if (text.AsSpan(pos).StartsWith(op))
                {
                    pos += op.Length;
                    return op;
                }
            }
            return null;
        }

        private void SkipSpaces()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                pos++;
        }
    }
}
