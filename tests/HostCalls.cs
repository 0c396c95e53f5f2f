using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// okna komunikatów są wspólne dla całego procesu: testy idą po kolei
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// woła funkcje tak, jak program gospodarza: łańcuchy ANSI
internal static class HostCalls
{
    internal static unsafe sbyte* Ansi(string value)
    {
        return (sbyte*)Marshal.StringToHGlobalAnsi(value);
    }

    // wywołuje funkcję, zamykając z innego wątku okno komunikatu, które ona pokaże; podaje jego tytuł
    internal static int CallClosingMessageBox(Func<int> call, out string shownCaption)
    {
        string caption = null;
        bool done = false;
        // Polls every 20 ms until a form opens or the call returns. Only the first open form is
        // closed, through BeginInvoke on its own thread.
        var closer = new Thread(() =>
        {
            while (!Volatile.Read(ref done) && Application.OpenForms.Count == 0)
            {
                Thread.Sleep(20);
            }
            if (Application.OpenForms.Count > 0)
            {
                Form box = Application.OpenForms[0];
                caption = box.Text;
                box.BeginInvoke(new Action(box.Close));
            }
        });
        closer.Start();
        int result = call();
        Volatile.Write(ref done, true);
        // Joins before the caption is read. The caption stays null when no form appeared.
        closer.Join();
        shownCaption = caption;
        return result;
    }
}
