/*
 * Starts the application by running a MainForm on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace VirtualKeyTest
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
