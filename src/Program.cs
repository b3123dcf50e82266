using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using plcdemo;

static class Program
{
    [STAThread]
    static void Main()
    {
        // El servidor WebSocket y el monitor de accesos arrancan antes de la ventana
        // (AccMonitorWatcher.Start espera con .Result y no debe correr en el hilo de la interfaz)
        Task.Run(() => WebSocketServer.StartServer()).ContinueWith(t => Console.WriteLine("Error en el servidor WebSocket: " + t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
        AccMonitorWatcher.Start();

        Application.EnableVisualStyles();
        ZKTecoManager.ZKTecoPanelInstance = new ZKTecoPanel();
        Application.Run(ZKTecoManager.ZKTecoPanelInstance);
    }
}
