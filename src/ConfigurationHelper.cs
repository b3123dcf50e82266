using System;
using Microsoft.Extensions.Configuration;

public static class ConfigurationHelper
{
    // Configuración leída de appsettings.json, junto al ejecutable
    private static readonly IConfiguration configuracion = new ConfigurationBuilder()
        .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
        .AddJsonFile("appsettings.json", optional: false)
        .Build();

    // Direcciones de la aplicación web (p. ej. "Dominio")
    public static string GetUrl(string nombre)
    {
        return configuracion[$"Urls:{nombre}"];
    }

    // Resto de valores (p. ej. "BDAccess", "Puerto", "ConexionPanel")
    public static string GetConfigValue(string nombre)
    {
        return configuracion[$"Configuracion:{nombre}"];
    }
}
