/*
 * Target for the code fragment matched in a product description.
 */
using Newtonsoft.Json;

namespace Get.Front.Logus.DTOs
{
    public class TriggerDescription
    {
        [JsonProperty("code")]
        public string Code;
    }
}
