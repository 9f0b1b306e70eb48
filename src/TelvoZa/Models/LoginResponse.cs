using System.Text.Json;

namespace TelvoZa.Models;

/// <summary>
/// The portal's answer to login and refresh; the property names are the JSON names.
/// </summary>
public class LoginResponse
{
    public string? message { get; set; }
    public int result { get; set; }
    public string? refreshToken { get; set; }
    public string? jwt { get; set; }
    public JsonElement menuProfileId { get; set; }
}
