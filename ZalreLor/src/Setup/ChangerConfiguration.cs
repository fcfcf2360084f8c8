/*
 * Maps one changer entry of the JSON settings: device path, density with default 1, and position.
 */
using System.Text.Json.Serialization;

namespace ZalreLor.Setup;

public class ChangerConfiguration
{
    [JsonPropertyName("device")]
    public string DevicePath { get; set; } = string.Empty;
    
    [JsonPropertyName("density")]
    public int Density { get; set; } = 1;
    
    [JsonPropertyName("position")]
    public int Position { get; set; }
}
