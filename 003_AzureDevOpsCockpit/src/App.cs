namespace AzureDevOpsCockpit;

public sealed class App : Application
{
}
