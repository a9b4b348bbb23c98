// Stand-in for the vendor's FenlaZo offline installation wizard, which can't be had here:
// it installs nothing and exits with 0, as the real wizard does when the installation succeeds.
using System;

internal static class Program {
    private static int Main() { Console.WriteLine("FenlaZo offline setup stand-in: nothing was installed."); return 0; }
}
