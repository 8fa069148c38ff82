using SpreadsheetEditor.Controls.Models;

namespace SpreadsheetEditor.Controls.Formulas
{
    /// <summary>A node of a parsed formula; FormulaEvaluator.Eval switches over the kinds below.</summary>
    public abstract record FormulaNode;

    public sealed record NumberNode(double Value) : FormulaNode;

    public sealed record TextNode(string Value) : FormulaNode;

    public sealed record BoolNode(bool Value) : FormulaNode;

    /// <summary>A defined name, resolved by the engine when it is evaluated.</summary>
    public sealed record NameNode(string Name) : FormulaNode;

    public sealed record CellNode(CellAddress Address) : FormulaNode;

    public sealed record RangeNode(CellAddress From, CellAddress To) : FormulaNode;

    /// <summary>A postfix %: the operand divided by 100.</summary>
    public sealed record PercentNode(FormulaNode Operand) : FormulaNode;

    public sealed record UnaryNode(string Op, FormulaNode Operand) : FormulaNode;

    public sealed record BinaryNode(string Op, FormulaNode Left, FormulaNode Right) : FormulaNode;

    public sealed record FunctionNode(string Name, IReadOnlyList<FormulaNode> Args) : FormulaNode;
}
