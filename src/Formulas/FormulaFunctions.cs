namespace SpreadsheetEditor.Controls.Formulas
{
    /// <summary>The worksheet functions, looked up by name in any case.</summary>
    internal static class FormulaFunctions
    {
        private sealed record Function(int MinArgs, int MaxArgs, Func<FormulaEvaluator, IReadOnlyList<FormulaNode>, CellValue> Body);

        private const int Many = int.MaxValue;

        private static readonly Dictionary<string, Function> Functions = new(StringComparer.OrdinalIgnoreCase)
        {
            ["SUM"] = new(1, Many, (ev, args) => CellValue.FromNumber(ev.CollectNumbers(args).Sum())),
            ["AVERAGE"] = new(1, Many, (ev, args) => ev.CollectNumbers(args) is { Count: > 0 } numbers
                ? CellValue.FromNumber(numbers.Average())
                : throw new FormulaRuntimeException("#DIV/0!")),
            // MIN and MAX of no numbers are 0.
            ["MIN"] = new(1, Many, (ev, args) => CellValue.FromNumber(ev.CollectNumbers(args).DefaultIfEmpty(0).Min())),
            ["MAX"] = new(1, Many, (ev, args) => CellValue.FromNumber(ev.CollectNumbers(args).DefaultIfEmpty(0).Max())),
            ["COUNT"] = new(1, Many, (ev, args) => CellValue.FromNumber(ev.CollectNumbers(args).Count)),
            // Only the branch taken is evaluated, so an error in the other one doesn't surface.
            ["IF"] = new(2, 3, (ev, args) => ev.Bool(args[0])
                ? ev.Eval(args[1])
                : args.Count > 2 ? ev.Eval(args[2]) : CellValue.FromBool(false)),
            ["AND"] = new(1, Many, (ev, args) => CellValue.FromBool(args.Select(ev.Bool).ToList().All(b => b))),
            ["OR"] = new(1, Many, (ev, args) => CellValue.FromBool(args.Select(ev.Bool).ToList().Any(b => b))),
            ["NOT"] = new(1, 1, (ev, args) => CellValue.FromBool(!ev.Bool(args[0]))),
            ["ROUND"] = new(1, 2, (ev, args) => CellValue.FromNumber(
                Round(ev.Number(args[0]), args.Count > 1 ? (int)ev.Number(args[1]) : 0))),
            ["ABS"] = new(1, 1, (ev, args) => CellValue.FromNumber(Math.Abs(ev.Number(args[0])))),
            ["CONCATENATE"] = new(1, Many, (ev, args) => CellValue.FromText(string.Concat(args.Select(ev.Text)))),
        };

        /// <summary>Calls the named function; #NAME? when it is unknown, #N/A for a wrong argument count.</summary>
        public static CellValue Call(FormulaEvaluator evaluator, string name, IReadOnlyList<FormulaNode> args)
        {
            if (!Functions.TryGetValue(name, out var function))
                throw new FormulaRuntimeException("#NAME?");
            if (args.Count < function.MinArgs || args.Count > function.MaxArgs)
                throw new FormulaRuntimeException("#N/A");
            return function.Body(evaluator, args);
        }

        /// <summary>Rounds halves away from zero; negative digits round to tens, hundreds and so on.</summary>
        private static double Round(double x, int digits)
        {
            if (digits >= 0)
                return Math.Round(x, Math.Min(digits, 15), MidpointRounding.AwayFromZero);
            var scale = Math.Pow(10, -(double)digits);
            return Math.Round(x / scale, MidpointRounding.AwayFromZero) * scale;
        }
    }
}
