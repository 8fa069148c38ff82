using System.Globalization;
using SpreadsheetEditor.Controls.Models;

namespace SpreadsheetEditor.Controls.Formulas
{
    /// <summary>
    /// Evaluates the formula grammar over a sheet whose cells are stored as raw text. A cell
    /// holds either a literal (number/text/bool) or a formula body beginning with "=". Values
    /// are memoised per recalculation pass and circular references resolve to #CIRC!.
    /// </summary>
    public sealed class FormulaEngine
    {
        private readonly Func<CellAddress, string?> readRaw;
        private readonly FormulaEvaluator evaluator;
        private readonly Func<string, string?>? resolveNameFormula;
        /// <summary>
        /// Parse failures are cached as well, so a broken body isn't parsed again. Entries depend
        /// only on the text, so the cache isn't cleared between passes.
        /// </summary>
        private readonly Dictionary<string, object> astCache = new();   // body -> FormulaNode | FormulaParseException

        /// <summary>
        /// Holds each cell's value for the current pass only. Recalculate clears it, so earlier
        /// results are never reused.
        /// </summary>
        private readonly Dictionary<CellAddress, CellValue> memo = new();
        /// <summary>
        /// Holds the cells currently on the evaluation stack. Meeting one of them again means a
        /// circular reference.
        /// </summary>
        private readonly HashSet<CellAddress> visiting = new();

        /// <param name="readRaw">Returns a cell's raw text, or null/empty if blank.</param>
        /// <param name="resolveName">
        /// Returns the target formula text of a DEFINED NAME, or null if it isn't one. Resolved
        /// at reference time, so a formula that references the name always sees its current
        /// target without touching the formula text.
        /// </param>
        public FormulaEngine(Func<CellAddress, string?> readRaw, Func<string, string?>? resolveName = null)
        {
            this.readRaw = readRaw;
            resolveNameFormula = resolveName;
            evaluator = new FormulaEvaluator(Evaluate, ResolveNameNode);
        }

        /// <summary>True when a cell's raw text is a formula (leading "=", at least one more char).</summary>
        public static bool IsFormula(string? raw)
            => raw is { Length: > 1 } && raw[0] == '=';

        /// <summary>
        /// Recalculates the given cells and everything that feeds them. <paramref name="cells"/>
        /// is the set of cells whose formulas must be (re)evaluated; <paramref name="apply"/>
        /// receives each recomputed value (null value = cell no longer holds a formula).
        /// </summary>
        public void Recalculate(IEnumerable<CellAddress> cells, Action<CellAddress, CellValue?> apply)
        {
            // Clearing first makes every cell read from the current raw text, not from values of
            // an earlier pass.
            memo.Clear();
            visiting.Clear();
            foreach (var a in cells)
            {
                var raw = readRaw(a);
                // A cell that no longer holds a formula reports null, not a literal value, so the
                // caller can drop its computed result.
                apply(a, IsFormula(raw) ? Evaluate(a) : (CellValue?)null);
            }
        }

        /// <summary>Evaluates the cell at the given address, resolving references recursively.</summary>
        public CellValue Evaluate(CellAddress address)
        {
            // The memo is checked before the cycle check, so a cell reached many times in one pass
            // is evaluated once.
            if (memo.TryGetValue(address, out var cached))
                return cached;
            // This #CIRC! is not memoised itself. The referencing CellNode rethrows it, so every
            // cell on the cycle stores #CIRC!.
            if (visiting.Contains(address))
                return CellValue.FromError("#CIRC!");

            visiting.Add(address);
            CellValue result;
            try
            {
                var raw = readRaw(address);
                if (IsFormula(raw))
                {
                    // The leading "=" is stripped, and the rest is the cache key.
                    var parsed = GetAst(raw![1..]);
                    result = parsed is FormulaParseException pe
                        ? CellValue.FromError(pe.Error)
                        : evaluator.Eval((FormulaNode)parsed);
                }
                else
                {
                    result = LiteralValue(raw);
                }
            }
            catch (FormulaRuntimeException fe)
            {
                result = CellValue.FromError(fe.Error);
            }
            catch (FormulaParseException pe)
            {
                result = CellValue.FromError(pe.Error);
            }
            finally
            {
                // Removal sits in finally so that a thrown error doesn't leave the cell marked and
                // report false cycles later in the pass.
                visiting.Remove(address);
            }

            // Errors are memoised like any other result.
            memo[address] = result;
            return result;
        }

        /// <summary>A parsed node for a defined name's target, resolved at reference time.</summary>
        private FormulaNode? ResolveNameNode(string name)
        {
            var target = resolveNameFormula?.Invoke(name);
            // A blank target, or one that fails to parse, yields null, which the evaluator reports
            // as #NAME?.
            return string.IsNullOrWhiteSpace(target) ? null : GetAst(target) as FormulaNode;
        }

        private object GetAst(string body)
        {
            if (astCache.TryGetValue(body, out var cached))
                return cached;
            object ast;
            try { ast = FormulaParser.Parse(body); }
            catch (FormulaParseException pe) { ast = pe; }
            astCache[body] = ast;
            return ast;
        }

        /// <summary>A cell that isn't a formula: blank, number, boolean, or text.</summary>
        private static CellValue LiteralValue(string? raw)
        {
            if (string.IsNullOrEmpty(raw))
                return CellValue.Empty;
            // Numbers are tried before booleans. Anything that isn't a number, TRUE or FALSE (in
            // any case) stays text.
            if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var n))
                return CellValue.FromNumber(n);
            if (raw.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                return CellValue.FromBool(true);
            if (raw.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                return CellValue.FromBool(false);
            return CellValue.FromText(raw);
        }
    }
}
