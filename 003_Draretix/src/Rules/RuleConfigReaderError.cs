namespace Draretix.Rules
{
    /// <summary>
    /// A fault found while reading rule YAML. Line and Column are 1-based, 0 when unknown.
    /// </summary>
    public class RuleConfigReaderError
    {
        public RuleConfigReaderError(string message, int line, int column, string? path)
        {
            Message = message;
            Line = line;
            Column = column;
            Path = path;
        }

        public string Message { get; }

        public int Line { get; }

        public int Column { get; }

        /// <summary>
        /// Where in the document, e.g. "rules[1].filter.typeKind".
        /// </summary>
        public string? Path { get; }

        public override string ToString()
        {
            return $"({Line},{Column}) {(Path != null ? Path + ": " : "")}{Message}";
        }
    }
}
