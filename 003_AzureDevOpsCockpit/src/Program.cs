namespace AzureDevOpsCockpit;

public static class Program
{
    public static void Main(string[] args) => throw new NotImplementedException();
}
