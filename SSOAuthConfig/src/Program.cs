/*
 * Starts the configuration tool's main form with visual styles on a single-threaded apartment
 * thread, as Windows Forms requires.
 */
using System;
using System.Windows.Forms;

namespace SSOAuthConfig
{
    /// <summary>
    /// The configuration tool's start.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new FormConfig());
        }
    }
}
