/*
 * Holds a token mapped from and to JSON under "Token".
 */
using Newtonsoft.Json;

namespace Get.Front.Logus.DTOs
{
    public class AuthorizationData
    {
        [JsonProperty("Token")]
        public string Token;
    }
}
