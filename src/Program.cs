/*
 * Starts the Windows Forms application with visual styles on an STA thread and runs MainForm until
 * it closes.
 */
using System;
using System.Windows.Forms;
using Pelnenia.Moneterka.UI;

namespace Pelnenia.Moneterka
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
