/*
 * Record of one client, filled from JSON: id, name and fingerprint text.
 */
using Newtonsoft.Json;

public class Cliente
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Fingerprint { get; set; }
}
