using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

public class ApiHelper
{
    private static readonly string dominio = ConfigurationHelper.GetUrl("Dominio");
    private static readonly string webhookUrl = $"{dominio}/clients/get-clients-turnstile/";
    private static readonly HttpClient client = new HttpClient();
    public static async Task<List<Cliente>> ObtenerClientesDesdeAPI()
    {
        HttpResponseMessage response = await client.GetAsync(webhookUrl); // Hacemos la solicitud GET
        response.EnsureSuccessStatusCode(); // Aseguramos que la respuesta sea exitosa
        string responseBody = await response.Content.ReadAsStringAsync(); // Leemos el contenido de la respuesta

        // Deserializamos el JSON en una lista de clientes
        var clientes = JsonConvert.DeserializeObject<List<Cliente>>(responseBody);
        return clientes;
    }
}
