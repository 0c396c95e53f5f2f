// Zastępuje program gospodarza (program back office na Windows, który ładuje te biblioteki):
// robi tylko jego część - podaje argumenty jako łańcuchy ANSI i wypisuje każdy kod powrotu.
using System;
using System.Runtime.InteropServices;

internal static class Program
{
    /// <summary>
    /// Copies the text into unmanaged memory as ANSI bytes, which is the form the library entry
    /// points take.
    /// </summary>
    private static unsafe sbyte* Ansi(string value)
    {
        return (sbyte*)Marshal.StringToHGlobalAnsi(value);
    }

    private static unsafe int Main(string[] args)
    {
        // This call runs and prints before any argument check, so it also runs when the usage text
        // is shown.
        Console.WriteLine("CheckMinFrameworkInstalled: " + Module1.CheckMinFrameworkInstalled());
        // The jpk command needs the verb and seven paths, which are passed in the order shown by
        // the usage text.
        if (args.Length == 8 && args[0] == "jpk")
        {
            Console.WriteLine("DoJpkInitUploadFile: " + Module1.DoJpkInitUploadFile(Ansi(args[1]), Ansi(args[2]), Ansi(args[3]), Ansi(args[4]), Ansi(args[5]), Ansi(args[6]), Ansi(args[7])));
            return 0;
        }
        if (args.Length == 3 && args[0] == "azure")
        {
            Console.WriteLine("SendJpkBlobToAzure: " + Module1.SendJpkBlobToAzure(Ansi(args[1]), Ansi(args[2])));
            return 0;
        }
        if (args.Length == 5 && args[0] == "mail")
        {
            // Unlike the other commands, this one passes managed strings, and the last argument is
            // a semicolon-separated attachment list.
            Console.WriteLine("GetMessage: " + SendEmailHelper.PrepareMessage.GetMessage(args[1], args[2], args[3], args[4]));
            return 0;
        }
        Console.WriteLine("Użycie: Host.exe jpk katalog plikJpk.xml plikInitUpload.xml plik.zip plik.zip.aes plikPem plikAuthData");
        Console.WriteLine("        Host.exe azure adresBlobu plik");
        Console.WriteLine("        Host.exe mail adresat temat treść plik1;plik2");
        // Exit code 1 is used only for unrecognised arguments, while codes returned by the library
        // are printed but still end in 0.
        return 1;
    }
}
