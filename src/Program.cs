/*
 * Starts the Windows Forms message loop on DiktatContext, which has no main form.
 */
using System;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new DiktatContext());
    }
}
