// Stand-in for the Visual C++ runtime installer: it prints the quiet-install arguments and exits 0.
static class Program
{
    static void Main(string[] args)
    {
        System.Console.WriteLine(string.Join(" ", args));
    }
}
