/*
 * The start: a WPF application on an STA thread that shows the main window.
 */
using System;
using System.Windows;

namespace CornerTranslator
{
    public static class App
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            app.Run(new MainWindow());
        }
    }
}
