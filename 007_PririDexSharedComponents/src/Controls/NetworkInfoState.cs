/*
 * Carries online status and a timeout-disable flag under JSON names isOnline and disableTimeOut.
 */
using System.Text.Json.Serialization;

namespace PririDex.SharedComponents.Controls;
public class NetworkInfoState
{
    [JsonPropertyName("isOnline")]
    public bool IsOnline { get; set; }
    [JsonPropertyName("disableTimeOut")]
    public bool DisableTimeOut { get; set; }
}
