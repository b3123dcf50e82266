/*
 * Keeps a single, process-wide ZKTecoPanel reference in a static property that any code can read
 * or replace.
 */
using System.Windows.Forms;
using System.Net.Http;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Resources;
using Microsoft.Extensions.Configuration;

namespace plcdemo
{
    /// <summary>
    /// The property stays null until some caller assigns it.
    /// </summary>
    public static class ZKTecoManager
    {
        // Propiedad para almacenar la instancia del formulario principal
        public static ZKTecoPanel ZKTecoPanelInstance { get; set; }
    }
}
