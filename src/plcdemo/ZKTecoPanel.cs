/*
 * Shows a window with one centred label that says whether the constructor managed to connect to
 * the access panel with the ConexionPanel connection string. GetData and SetData forward table
 * reads and writes to the DLL with the handle obtained at that moment. The connection is never
 * retried.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace plcdemo
{
    // Ventana principal: conecta con el panel de acceso C3 mediante el PullSDK (plcommpro.dll)
    public class ZKTecoPanel : Form
    {
        [DllImport("plcommpro.dll", EntryPoint = "Connect")]
        public static extern IntPtr Connect(string Parameters);

        [DllImport("plcommpro.dll", EntryPoint = "GetDeviceData")]
        public static extern int GetDeviceData(IntPtr h, ref byte buffer, int buffersize, string tablename, string filename, string filter, string options);

        [DllImport("plcommpro.dll", EntryPoint = "SetDeviceData")]
        public static extern int SetDeviceData(IntPtr h, string tablename, string data, string options);

        /// <summary>
        /// Zero when Connect failed; GetData and SetData still pass it to the DLL as it is.
        /// </summary>
        private readonly IntPtr h = IntPtr.Zero;

        public ZKTecoPanel()
        {
            var lblEstado = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            Text = "DraleNor";
            Controls.Add(lblEstado);

            h = Connect(ConfigurationHelper.GetConfigValue("ConexionPanel"));
            lblEstado.Text = h != IntPtr.Zero ? "Conectado al panel" : "No se pudo conectar al panel";
            Console.WriteLine(lblEstado.Text);
        }

        /// <summary>
        /// The buffer arrives as a reference to its first byte, and the DLL writes from there up to
        /// bufferSize bytes, so bufferSize must not exceed the caller's array.
        /// </summary>
        public int GetData(ref byte buffer, int bufferSize, string table, string fields, string filter, string options)
        {
            return GetDeviceData(h, ref buffer, bufferSize, table, fields, filter, options);
        }

        public int SetData(string table, string data, string options)
        {
            return SetDeviceData(h, table, data, options);
        }
    }
}
