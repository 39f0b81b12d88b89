using Newtonsoft.Json;

namespace JalleNex.Data.ApiData
{
    /// <summary>A named backup of the sending settings, as stored in one file.</summary>
    public class CredentialsDataItem
    {
        public string Name { get; set; }
        public CredentialsData CredentialsData { get; set; }

        /// <summary>The backup's file name, taken from the file it was read from.</summary>
        [JsonIgnore]
        public string FileName { get; set; }
    }
}
