/*
 * Walks a parsed formula tree and turns it into a CellValue, pulling other cells through the
 * resolveCell delegate and defined names through resolveName. Errors travel as
 * FormulaRuntimeException: a referenced cell holding an error rethrows its text, and type
 * mismatches, zero divisors and self-reaching names raise their own codes. Ranges are expanded
 * only by Flatten, which CollectNumbers uses to gather numeric arguments; evaluating a range on
 * its own gives #VALUE!. The namesVisiting set is shared by EvalName and Flatten, so a name that
 * reaches itself through either path fails with #CIRC!.
 */
using System.Globalization;
using SpreadsheetEditor.Controls.Models;

namespace SpreadsheetEditor.Controls.Formulas
{
    /// <summary>
    /// Carries a spreadsheet error code such as #VALUE! out of deeply nested evaluation; the
    /// catcher turns Error back into an error value.
    /// </summary>
    internal sealed class FormulaRuntimeException : Exception
    {
        public FormulaRuntimeException(string error) : base(error) => Error = error;
        public string Error { get; }
    }

    /// <summary>Evaluates an AST against the rest of the sheet via a cell-value resolver.</summary>
    public sealed class FormulaEvaluator
    {
        private readonly Func<CellAddress, CellValue> resolveCell;
        private readonly Func<string, FormulaNode?>? resolveName;
        /// <summary>
        /// Compared case-insensitively, so "Total" and "TOTAL" count as one name when detecting
        /// cycles.
        /// </summary>
        private readonly HashSet<string> namesVisiting;

        public FormulaEvaluator(Func<CellAddress, CellValue> resolveCell, Func<string, FormulaNode?>? resolveName = null)
        {
            this.resolveCell = resolveCell;
            this.resolveName = resolveName;
            namesVisiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Evaluates the node and returns its value.</summary>
        public CellValue Eval(FormulaNode node)
        {
            switch (node)
            {
                case NumberNode n: return CellValue.FromNumber(n.Value);
                case TextNode t: return CellValue.FromText(t.Value);
                case BoolNode b: return CellValue.FromBool(b.Value);
                case NameNode name: return EvalName(name.Name);
                case CellNode c:
                    {
                        var v = resolveCell(c.Address);
                        // An error in a referenced cell propagates, so =A1+1 with A1 holding
                        // #DIV/0! evaluates to #DIV/0! too.
                        if (v.IsError) throw new FormulaRuntimeException(v.Text);
                        return v;
                    }
                case RangeNode:
                    // A range is only valid as a function argument (handled by Flatten).
                    throw new FormulaRuntimeException("#VALUE!");
                // For 50%, Number gives 50 and the division gives 0.5.
                case PercentNode p: return CellValue.FromNumber(Number(p.Operand) / 100d);
                case UnaryNode u:
                    {
                        // Both signs coerce through Number, so -"3" gives -3 while -"abc" throws
                        // #VALUE!.
                        var n = Number(u.Operand);
                        return CellValue.FromNumber(u.Op == "-" ? -n : n);
                    }
                case BinaryNode bin: return EvalBinary(bin);
                case FunctionNode f: return FormulaFunctions.Call(this, f.Name, f.Args);
                default: throw new FormulaRuntimeException("#VALUE!");
            }
        }

        public double Number(FormulaNode node)
        {
            // Booleans become 1/0, blanks 0 and numeric text is parsed with the invariant culture;
            // other text fails here.
            var v = Eval(node);
            if (!v.TryAsNumber(out var n))
                throw new FormulaRuntimeException("#VALUE!");
            return n;
        }

        /// <summary>
        /// Never fails on type, but an error from the operand still throws out of Eval.
        /// </summary>
        public string Text(FormulaNode node) => Eval(node).AsText();

        public bool Bool(FormulaNode node)
        {
            var v = Eval(node);
            if (v.Kind == CellValueKind.Boolean) return v.Boolean;
            // Any nonzero number is true; text "0" parses to 0 and is false, while non-numeric
            // text falls through to #VALUE!.
            if (v.TryAsNumber(out var n)) return n != 0;
            throw new FormulaRuntimeException("#VALUE!");
        }

        /// <summary>Flattens a single node into values — ranges expand, everything else yields one value.</summary>
        public IEnumerable<CellValue> Flatten(FormulaNode node)
        {
            // This is an iterator, so nothing is evaluated and no name is marked until the caller
            // enumerates the result.
            switch (node)
            {
                case NameNode name:
                    // A name that evaluates to a range (SUM(total_jobs)) aggregates like one. It
                    // is marked like EvalName does, so a name inside its own target gives #CIRC!.
                    if (!namesVisiting.Add(name.Name))
                        throw new FormulaRuntimeException("#CIRC!");
                    try
                    {
                        // The name stays marked until enumeration finishes or the enumerator is
                        // disposed, because only then does the finally run.
                        foreach (var v in Flatten(ResolveName(name.Name)))
                            yield return v;
                    }
                    finally { namesVisiting.Remove(name.Name); }
                    break;
                case RangeNode r:
                    {
                        // Corners are normalised, so B5:A1 visits the same cells as A1:B5, row by
                        // row and left to right within a row.
                        var r1 = Math.Min(r.From.Row, r.To.Row);
                        var r2 = Math.Max(r.From.Row, r.To.Row);
                        var c1 = Math.Min(r.From.Column, r.To.Column);
                        var c2 = Math.Max(r.From.Column, r.To.Column);
                        for (int row = r1; row <= r2; row++)
                            for (int col = c1; col <= c2; col++)
                                yield return resolveCell(new CellAddress(row, col));
                        break;
                    }
                default:
                    // Single values go through Eval, so a referenced error has already thrown
                    // before anything is yielded.
                    yield return Eval(node);
                    break;
            }
        }

        public List<double> CollectNumbers(IReadOnlyList<FormulaNode> args)
        {
            var result = new List<double>();
            foreach (var arg in args)
            {
                foreach (var v in Flatten(arg))
                {
                    // The first error found in any argument aborts the whole collection with that
                    // error's text.
                    if (v.IsError) throw new FormulaRuntimeException(v.Text);
                    switch (v.Kind)
                    {
                        case CellValueKind.Number: result.Add(v.Number); break;
                        case CellValueKind.Boolean: result.Add(v.Boolean ? 1 : 0); break;
                        // Text counts only when it parses as a number, and blanks match no case;
                        // for cells 2, TRUE, "x" and blank the list is [2, 1].
                        case CellValueKind.Text:
                            if (double.TryParse(v.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var dn))
                                result.Add(dn);
                            break;
                    }
                }
            }
            return result;
        }

        /// <summary>Resolves a defined name to the parsed formula it stands for; #NAME? when unknown.</summary>
        private FormulaNode ResolveName(string name)
            => resolveName?.Invoke(name)
                ?? throw new FormulaRuntimeException("#NAME?");

        /// <summary>
        /// Evaluates a name used as a value. The name's target is a formula, so it computes —
        /// re-evaluated at every use, meaning each reference tracks the source as it moves or
        /// changes. Circular names resolve to #CIRC!.
        /// </summary>
        private CellValue EvalName(string name)
        {
            // Add returns false when the name is already being expanded, catching chains such as A
            // → B → A.
            if (!namesVisiting.Add(name))
                throw new FormulaRuntimeException("#CIRC!");
            try { return Eval(ResolveName(name)); }
            finally { namesVisiting.Remove(name); }
        }

        private CellValue EvalBinary(BinaryNode bin)
        {
            switch (bin.Op)
            {
                case "&":
                    return CellValue.FromText(Text(bin.Left) + Text(bin.Right));
                case "+": return CellValue.FromNumber(Number(bin.Left) + Number(bin.Right));
                case "-": return CellValue.FromNumber(Number(bin.Left) - Number(bin.Right));
                case "*": return CellValue.FromNumber(Number(bin.Left) * Number(bin.Right));
                case "/":
                    {
                        // The divisor is evaluated before the dividend, so an error on the right
                        // is reported ahead of one on the left.
                        var d = Number(bin.Right);
                        if (d == 0) throw new FormulaRuntimeException("#DIV/0!");
                        return CellValue.FromNumber(Number(bin.Left) / d);
                    }
                case "^":
                    {
                        var r = Math.Pow(Number(bin.Left), Number(bin.Right));
                        // A negative base with a fractional exponent, such as (-8)^0.5, gives NaN
                        // and so #NUM!; infinite results are not caught here.
                        if (double.IsNaN(r)) throw new FormulaRuntimeException("#NUM!");
                        return CellValue.FromNumber(r);
                    }
                default:
                    // Comparisons use Eval rather than Number, so operands keep their kind and
                    // "10" > 9 is decided by kind, not by value.
                    return Compare(bin.Op, Eval(bin.Left), Eval(bin.Right));
            }
        }

        private static CellValue Compare(string op, CellValue a, CellValue b)
        {
            var cmp = CompareValues(a, b);
            bool result = op switch
            {
                "=" => cmp == 0,
                "<>" => cmp != 0,
                "<" => cmp < 0,
                ">" => cmp > 0,
                "<=" => cmp <= 0,
                ">=" => cmp >= 0,
                _ => throw new FormulaRuntimeException("#VALUE!"),
            };
            return CellValue.FromBool(result);
        }

        /// <summary>Ordering: blanks and numbers &lt; text (case-insensitive) &lt; booleans; blanks count as 0.</summary>
        private static int CompareValues(CellValue a, CellValue b)
        {
            var (clsA, numA, txtA, boolA) = Classify(a);
            var (clsB, numB, txtB, boolB) = Classify(b);
            // Kind rank decides first: any text is greater than any number, and TRUE or FALSE is
            // greater than any text, so "abc" > 100 is TRUE.
            if (clsA != clsB) return clsA.CompareTo(clsB);
            return clsA switch
            {
                0 => numA.CompareTo(numB),
                1 => string.Compare(txtA, txtB, StringComparison.OrdinalIgnoreCase),
                _ => boolA.CompareTo(boolB),
            };
        }

        private static (int cls, double num, string text, bool b) Classify(CellValue v) => v.Kind switch
        {
            CellValueKind.Boolean => (2, 0, string.Empty, v.Boolean),
            CellValueKind.Text => (1, 0, v.Text, false),
            CellValueKind.Empty => (0, 0, string.Empty, false),
            _ => (0, v.Number, string.Empty, false),
        };
    }
}
