namespace AutocadMcpAi.CAD;

public sealed class PlanCompiler
{
    public sealed class CompileResult
    {
        public bool Ok { get; set; }
        public List<string> Errors { get; } = new();
        public int Entities { get; set; }
        public int Layers { get; set; }
        public int TextStyles { get; set; }
        public int DimensionStyles { get; set; }
        public List<string> Chunks { get; } = new();
        public int CharacterCount { get; set; }
        public double[]? Extents { get; set; }
    }
    public CompileResult Compile(string planJson) => throw new NotImplementedException();
}
