// Stand-in for VVServer: it stays up for two seconds, so the installer has something to wait for.
static class Program
{
    static void Main()
    {
        System.Threading.Thread.Sleep(2000);
    }
}
