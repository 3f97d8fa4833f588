namespace HSPI_IxneTec
{
    public static class Program
    {
        // HomeSeer starts the plug-in's exe; it connects back and runs until HomeSeer lets it go.
        public static void Main(string[] args)
        {
            new HSPI().Connect(args);
        }
    }
}
