// Stands in for the CorelDRAW host loading the docker: it only creates KitFlowDocker and shows it in a window.
using System;
using System.Windows;

namespace KitFlowHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            new Application().Run(new Window { Title = "KitFlow", Width = 460, Height = 760, Content = new KitFlow.KitFlowDocker() });
        }
    }
}
