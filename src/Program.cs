/*
 * Runs a Player form, given the command-line arguments, as the application.
 */
using System;
using System.Windows.Forms;

namespace PlayerNM
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new Player(args));
        }
    }
}
