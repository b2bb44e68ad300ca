namespace AzureDevOpsCockpit.Mcp;

public static class Program
{
    public static Task Main(string[] args) => throw new NotImplementedException();
}
