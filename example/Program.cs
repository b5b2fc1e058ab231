using System;
using System.Windows;
using LantaRia;

namespace Example
{
    /// <summary>
    /// Plays the file or camera URL named on the command line in a window.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // The DirectShow stand-in in stubs/ hands on no Direct3D surface, so render in software.
            var video = new AxisVideoElement { ForceSoftwareRendering = true };
            var window = new Window { Title = args[0], Content = video };

            // The source is opened once the element is loaded, and plays as soon as it is open.
            video.Loaded += (sender, e) => video.BeginOpen(args[0], ar => window.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    video.EndOpen(ar);
                }
                catch (Exception error)
                {
                    window.Title = error.Message;
                }
            })), null);

            new Application().Run(window);
        }
    }
}
